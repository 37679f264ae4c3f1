/*
 * Extension methods that stop or start a Windows service only when its status calls for it,
 * treating the one Win32 error that means the service already reached the wanted state as success
 * and rethrowing anything else.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace SwitchUserAccount
{
    public static class ServiceControllerExtensions
    {
        public static void SafeStop(this ServiceController sc)
        {
            // Status is a cached snapshot, so the service may still change state between this
            // check and Stop.
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                try
                {
                    sc.Stop();
                }
                catch (System.InvalidOperationException e)
                {
                    // ServiceController reports service control manager errors as
                    // InvalidOperationException; the native code is read from its inner
                    // Win32Exception.
                    Win32Exception we = e.InnerException as Win32Exception;
                    if (we != null && we.NativeErrorCode == 1062)
                    {   // "An attempt was made to stop a service that hasn't been started [by the service
                        // control manager, SCM]."
                        return;
                    }
                    throw;
                }
            }
        }

        public static void SafeStart(this ServiceController sc)
        {
            // Only a Stopped service is started; one in a pending state is left as it is.
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                try
                {
                    sc.Start();
                }
                catch (System.InvalidOperationException e)
                {
                    Win32Exception we = e.InnerException as Win32Exception;
                    if (we != null && we.NativeErrorCode == 1056)
                    {   // "An instance of the service is already running."
                        return;
                    }
                    // Any other failure propagates to the caller unchanged.
                    throw;
                }
            }
        }
    }
}
