// Stand-in for the inspection host program (not on these machines): the types of its that the
// plug-in imports, with only the members it uses. It has no camera and no inspection: the result of
// a wafer comes from whoever plays the host, through CoreManager.Inspect.
using System;
using System.Threading;

namespace EasyAoi.Halcon
{
    /// <summary>The host's settings; the defaults point at this machine, the front station and no delay.</summary>
    public class Config
    {
        public static Config Instance { get; } = new Config();

        public string FrontBackSystem { get; set; } = "Front";
        public string FrontLocalIpAddr { get; set; } = "127.0.0.1";
        public int FrontLocalPort { get; set; } = 7001;
        public string FrontRemoteIpAddr { get; set; } = "127.0.0.1";
        public int FrontRemotePort { get; set; } = 7000;
        public string BackLocalIpAddr { get; set; } = "127.0.0.1";
        public int BackLocalPort { get; set; } = 7003;
        public string BackRemoteIpAddr { get; set; } = "127.0.0.1";
        public int BackRemotePort { get; set; } = 7002;
        public bool isPriority { get; set; }
        public int DefaultFrontCameraDelay { get; set; }
    }
}

namespace EasyAoi.Halcon.Framework
{
    /// <summary>A numbered colour class; Unkown is none of them.</summary>
    public enum ColorClass { Unkown = -1 }

    /// <summary>The host's inspection result for one wafer.</summary>
    public class Cell
    {
        public int CellId { get; set; }
        public int SignId { get; set; }
        public int Quality { get; set; }
        public ColorClass ColorClass { get; set; }
    }

    /// <summary>The host's snap-and-inspect pipeline.</summary>
    public class CoreManager
    {
        public static CoreManager Instance { get; } = new CoreManager();

        /// <summary>Raised when a wafer is inspected; the handler sets resetEvent[index] when it is done.</summary>
        public event Action<Cell, AutoResetEvent[], int> OnFrontProcessFinished;

        /// <summary>What the inspection of a wafer id gives; set by whoever plays the host.</summary>
        public Func<int, Cell> Inspect { get; set; }

        private AutoResetEvent[] handles;
        private int snaps;

        public void InitAsyncProcess()
        {
            handles = new AutoResetEvent[4];
            for (int i = 0; i < handles.Length; i++) handles[i] = new AutoResetEvent(false);
        }

        /// <summary>Inspects on a thread of its own, raises OnFrontProcessFinished and waits for its handle.</summary>
        public void SnapFrontImageAsync(int id)
        {
            AutoResetEvent[] resetEvent = handles;
            int index = snaps++ % resetEvent.Length;
            new Thread(() =>
            {
                OnFrontProcessFinished?.Invoke(Inspect(id), resetEvent, index);
                resetEvent[index].WaitOne();
            }) { IsBackground = true }.Start();
        }

        public void DisposeAsyncProcess()
        {
            foreach (AutoResetEvent handle in handles) handle.Dispose();
        }
    }
}

namespace EasyAoi.Halcon.Framework.Comm
{
    public delegate void GetTriggerEventHandler();

    /// <summary>What the host asks of a communication plug-in.</summary>
    public interface IComm
    {
        string DisplayName { get; }
        bool IsCommOn { get; set; }
        event GetTriggerEventHandler OnTrigger;
        void Init();
        bool OpenComm();
        bool CloseComm();
        void SendPhotoCompletionSignal();
    }
}

namespace EasyAoi.Halcon.Utility.Logging
{
    /// <summary>The host's log: here each line goes to the console's error stream.</summary>
    public static class Log
    {
        public static void Debug(string message) => Console.Error.WriteLine(message);
    }
}
