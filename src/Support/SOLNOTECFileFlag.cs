/*
 * Watches whether one file exists in a folder (resolved through SOLNOTECFile). Start reads the
 * initial state, then checks once a second and calls onChanged whenever the file appears or
 * disappears, until disposed.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly string folder;
        private readonly string name;
        private SOLNOTECPolling polling;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        public bool isSet { get; private set; }

        private void setSet(bool b)
        {
            isSet = b;
        }

        public void Start()
        {
            polling?.Dispose();
            try
            {
                setSet(SOLNOTECFile.Exists(folder, name));
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag.Start()", e);
            }
            polling = new SOLNOTECPolling();
            polling.onTimedout = Check;
            polling.Start(1);
        }

        public void Dispose()
        {
            polling?.Dispose();
        }

        private void Check()
        {
            try
            {
                bool exists = SOLNOTECFile.Exists(folder, name);
                if (exists == isSet)
                    return;
                setSet(exists);
                onChanged?.Invoke(exists);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag.Check()", e);
            }
        }
    }
}
