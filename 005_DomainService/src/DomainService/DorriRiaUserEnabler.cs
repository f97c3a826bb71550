/*
 * Fetches a user account's credentials without blocking the caller, by running the account
 * creation or update on a background thread. Callers poll GetDorriRiaUser: the first call starts
 * the thread and returns false, and later calls return false until the thread has stored both
 * credentials. Then one call returns them and resets the shared static state, which the lock
 * guards between callers.
 */
using System;
using System.Threading;

namespace DomainService
{
    public class DorriRiaUserEnabler
    {
        static object DorriRiaLock = new object();
        static Thread DorriRiaEnabler = null;
        static string AD_UserName = null;
        static string AD_Password = null;
        static bool Error = false;

        /// <summary>
        /// Returns true only when both out values hold the stored credentials; otherwise both are
        /// null.
        /// </summary>
        public static bool GetDorriRiaUser(out string username, out string password)
        {
            username = null;
            password = null;

            lock (DorriRiaLock)
            {
                if (DorriRiaEnabler == null)
                {
                    AD_UserName = null;
                    AD_Password = null;
                    Error = false;
                    DorriRiaEnabler = new Thread(() =>
                    {
                        try
                        {
                            User user = new User(true);
                            user.CreateOrUpdateUserAccount(null);
                            AD_UserName = user.AD_UserName;
                            AD_Password = user.AD_Password;
                        }
                        catch (Exception ex)
                        {
                            ServiceTechIDAgent.Log($"Exception in DorriRiaEnabler thread: {ex}", Telreria.BasicLogger.LogLevels.Error);
                            Error = true;
                        }
                    });
                    DorriRiaEnabler.Start();
                }
                else
                {
                    if (Error)
                    {
                        // After a failure, clearing the thread lets the next call start a fresh
                        // attempt.
                        DorriRiaEnabler.Join();
                        DorriRiaEnabler = null;
                    }
                    else
                    {
                        if (AD_UserName != null && AD_Password != null)
                        {
                            username = AD_UserName;
                            password = AD_Password;

                            // Resetting all state here means the next call creates or updates the
                            // account again.
                            DorriRiaEnabler.Join();
                            DorriRiaEnabler = null;
                            AD_UserName = null;
                            AD_Password = null;
                            Error = false;

                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
