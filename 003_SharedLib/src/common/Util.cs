using System;
using System.IO;
using System.Text;

namespace common
{
    public static class Util
    {
        public static void write_Long(Stream s, long v)
        {
            s.Write(BitConverter.GetBytes(v), 0, 8);
        }

        public static long read_Long(Stream s)
        {
            return BitConverter.ToInt64(read_Bytes(s, 8), 0);
        }

        /// <summary>
        /// The UTF-8 bytes follow their length, so a reader takes exactly them and what comes
        /// after (a file's size and data) stays in the stream.
        /// </summary>
        public static void write_String(Stream s, string str)
        {
            byte[] ba = Encoding.UTF8.GetBytes(str);
            write_Long(s, ba.Length);
            s.Write(ba, 0, ba.Length);
        }

        public static string read_String(Stream s)
        {
            return Encoding.UTF8.GetString(read_Bytes(s, (int)read_Long(s)));
        }

        static byte[] read_Bytes(Stream s, int count)
        {
            byte[] ba = new byte[count];
            for (int pos = 0, n; pos < count; pos += n)
            {
                n = s.Read(ba, pos, count - pos);
                if (n <= 0)
                    throw new EndOfStreamException();
            }
            return ba;
        }

        /// <summary>
        /// Application.UserAppDataPath ends in the version folder; its parent stays the same
        /// from one version to the next.
        /// </summary>
        public static string Remove_Dir_Version(string dir)
        {
            return Path.GetDirectoryName(dir.TrimEnd('\\', '/'));
        }

        public static string Make_Safe_Filename(string name)
        {
            StringBuilder sb = new StringBuilder(name);
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] < ' ' || "\\/:*?\"<>|".IndexOf(sb[i]) >= 0)
                    sb[i] = '_';
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whole milliseconds, so that a time set with Set_File_Time_UTC reads back the same on
        /// every file system.
        /// </summary>
        public static long Get_File_Time_UTC(string fname)
        {
            long t = File.GetLastWriteTimeUtc(fname).ToFileTimeUtc();
            return t - t % 10000;
        }

        public static void Set_File_Time_UTC(string fname, long utc)
        {
            File.SetLastWriteTimeUtc(fname, DateTime.FromFileTimeUtc(utc));
        }

        public static long Get_File_Size(string fname)
        {
            return new FileInfo(fname).Length;
        }

        /// <summary>
        /// Index of the file whose name ends in the highest number (d3dump01 before d3dump02,
        /// messag counting as 0), or -1 when there is none.
        /// </summary>
        public static int find_Last_File(string[] files, out long max_id)
        {
            int idx = -1;
            max_id = -1;
            for (int n = 0; n < files.Length; n++)
            {
                string name = Path.GetFileName(files[n]);
                int digits = name.Length;
                while (digits > 0 && char.IsDigit(name[digits - 1]))
                    digits--;
                long id = digits < name.Length ? long.Parse(name.Substring(digits)) : 0;
                if (id > max_id)
                {
                    max_id = id;
                    idx = n;
                }
            }
            return idx;
        }

        public static long Convert_To_Unix_Timestamp(DateTime dt)
        {
            return (long)(dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// The key that uploaded files are xor-ed with, byte n of a file with byte (n % 8) of it.
        /// </summary>
        public static ulong Get_Token()
        {
            return 0x6B2F91D4C3E85A17UL;
        }
    }
}
