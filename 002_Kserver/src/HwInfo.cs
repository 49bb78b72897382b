/*
 * Builds a machine identifier from the MAC addresses of the network adapters that pass three
 * filters. Get_Hardware_Id walks every interface and keeps one only if is_Valid_Net_Iface accepts
 * its type, is_Valid_Mac accepts its address and its description matches no entry in the black
 * list. The kept addresses are de-duplicated, sorted and joined with '|'. Sorting makes the result
 * independent of the order in which adapters are enumerated.
 */
namespace K_server
{
    using System.Collections.Generic;
    using System.Net.NetworkInformation;

    internal class  HwInfo
    {
        public static string    Get_Hardware_Id()
        {
            List<string>    id_list = new List<string>();
            NetworkInterface[]  nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nic in nics) {
                if (!is_Valid_Net_Iface(nic))
                    continue;

                PhysicalAddress mac = nic.GetPhysicalAddress();
                if (!is_Valid_Mac(mac))
                    continue;

                string  smac = mac.ToString();
                if (in_Black_List(nic.Description))
                    continue;

                // Two adapters can report the same address; the IndexOf check keeps each MAC once,
                // so two entries of 001122334455 collapse to one.
                if (id_list.IndexOf(smac) >= 0)
                    continue;
        
                id_list.Add(smac);
            }

            id_list.Sort();

            if (id_list.Count <= 0)
                return "";

            // Example: kept addresses 0A0B0C0D0E0F and 001122334455 come out as
            // '001122334455|0A0B0C0D0E0F' after sorting.
            return string.Join("|", id_list.ToArray());
        }

        private static  bool    is_Valid_Net_Iface(NetworkInterface nic)
        {
            // Only the wired Ethernet variants and Wi-Fi count; loopback, tunnel and every other
            // interface type is skipped.
            switch(nic.NetworkInterfaceType) {
            case NetworkInterfaceType.Ethernet:         // 6
            case NetworkInterfaceType.Ethernet3Megabit: // 26
            case NetworkInterfaceType.FastEthernetT:    // 62
            case NetworkInterfaceType.FastEthernetFx:   // 69
            case NetworkInterfaceType.Wireless80211:    // 71
            case NetworkInterfaceType.GigabitEthernet:  // 117
                return true;
            default:
                return false;
            }
        }

        private static  bool    is_Valid_Mac(PhysicalAddress mac)
        {
            // OR-ing collects every bit set in any byte and AND-ing keeps only bits set in all
            // bytes, so summ 0 means all zero and mod 0xFF means all 0xFF. Example:
            // FF-FF-FF-FF-FF-FF is rejected by mod, and 00-00-00-00-00-01 is rejected because it
            // has only one non-zero byte.
            byte[]  ba = mac.GetAddressBytes();
            byte    summ = 0;
            byte    mod = 0xff;
            int     cnt = ba.Length;
            if (cnt <= 0)
                return false;
            int     ncnt = 0;
            for (int n = 0; n < cnt; ++n) {
                byte    b = ba[n];
                summ |= b;
                mod &= b;
                if (b != 0)
                    ncnt++;
            }
            if (ncnt < 2)
                return false;
            if (summ == 0 || 0xff == mod)
                return false;

            return true;
        }

        private static  bool    in_Black_List(string ds)
        {
            // Lower-casing lets the lowercase entries match a description in any case, and a
            // substring match is enough.
            ds = ds.ToLower();
            for (int cnt = black.Length, n = 0; n < cnt; ++n) {
                if (ds.Contains(black[n])) {
                    return true;
                }
            }
            return false;
        }

        static readonly string[] black = new string[] { "virtualbox", "vmware", "hyper-v", "kaspersky", "hamachi" };

    };
};
