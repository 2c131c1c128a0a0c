/*
 * Liveness rule for a client session: it stays valid while keep-alive signals keep arriving, and
 * the signal interval a client asks for is capped at 30000 ms.
 */
using System;
using uFdiDtm.DataContracts;

namespace uFdiDtm.Host.SessionManager
{
    public class DefaultSession : SessionBase
    {
        int _RetryCount = 0;

        int _MaxInterval = 30000;

        public DefaultSession(ResourceInfo resourceInfo, ref int activeSignalInterval)
            : base(resourceInfo, ref activeSignalInterval)
        {
        }
        public override bool IsValidSession()
        {
            bool isValidSession = true;

            // An interval of 0 disables the check. Otherwise each check that finds no signal for
            // more than six intervals counts a retry, and only the fourth such check in a row
            // returns false. With 5000 ms, staleness starts past 30000 ms. Any check inside the
            // window resets the count.
            if (ActiveSignalInterval == 0)
            {
                isValidSession = true;
            }
            else if ((DateTime.Now - base.LastSessionActiveTime).TotalMilliseconds > (ActiveSignalInterval * 6))
            {
                _RetryCount++;
                if (_RetryCount > 3)
                {
                    isValidSession = false;
                }
            }
            else if (_RetryCount > 0)
            {
                _RetryCount = 0;
            }

            return isValidSession;
        }



        public override void UpdateSessionActiveTime()
        {
            LastSessionActiveTime = DateTime.Now;
        }

        public override int DecideActiveSignalInterval(ref int activeSignalInterval)
        {
            // Writes the cap back through ref, so a request of 45000 becomes 30000.
            if (activeSignalInterval > _MaxInterval)
            {
                activeSignalInterval = _MaxInterval;
            }

            return activeSignalInterval;
        }
    }
}
