using System;
using System.Threading;
using System.Security.AccessControl;

/// <summary>
/// The application may run only once.
/// This class is used to detect multiple instantiation.
/// </summary>
public static class SingleApplicationDetector
{
    private static Semaphore semaphore_;

    /// <summary>
    /// Test if application is running by trying to open an existing named sempahore object.
    /// </summary>
    /// <param name="guid">The (unique) identifier of the application.</param>
    /// <returns>True if sempahore already instantiated.</returns>
    public static bool IsRunning(string guid)
    {
        // The "Local\" prefix scopes the semaphore name to the current session, so a copy running
        // in another session is not detected.
        string g_guid = "Local\\" + guid;
        try
        {
            // Any failure to open, not only a missing semaphore, is treated as "not running" and
            // falls through to creating one.
            semaphore_ = Semaphore.OpenExisting(g_guid, SemaphoreRights.Synchronize);

            // The opened handle is only a probe; it is released at once so this copy holds
            // nothing.
            SingleApplicationDetector.Close();

            return true;
        }
        catch (Exception)
        {
            // The first copy keeps this handle in the field; the name stays visible to later
            // copies until Close is called. A copy that started at the same moment and created
            // the semaphore first makes created_new false here.
            bool created_new;
            semaphore_ = new Semaphore(0, 1, g_guid, out created_new);
            if (!created_new)
            {
                SingleApplicationDetector.Close();
            }
            return !created_new;
        }
    }


    /// <summary>
    /// Close semaphore object to enable clean shutdown of application.
    /// </summary>
    public static void Close()
    {
        if (semaphore_ != null)
        {
            semaphore_.Close();
            semaphore_ = null;
        }
    }
}
