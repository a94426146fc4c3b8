using System;

namespace Common.Updater
{
    internal class UpdateChecker
    {
        public static UpdateChecker Instance
        {
            get { throw new NotImplementedException("issue 9: update check"); }
        }

        public void CheckForUpdate(bool silent)
        {
            throw new NotImplementedException("issue 9: update check");
        }

        public static void Dispose()
        {
            throw new NotImplementedException("issue 9: update check");
        }
    }
}
