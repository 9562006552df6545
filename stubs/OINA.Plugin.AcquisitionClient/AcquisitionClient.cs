// Stand-in for Oxford Instruments' AZtec acquisition client (OINA.Plugin.AcquisitionClient), and for
// the AZtec program, microscope and detectors behind it: a host and devices, not rebuilt. It holds only
// the members that src/AztecControl.cs uses. An acquisition prints one line naming what AZtec was asked
// for, then raises Starting, ProgressChanged up to 100 and Finished on a background thread.
using System;
using System.Threading;

namespace OINA.Plugin.AcquisitionClient
{
    [Flags]
    public enum AcquisitionType { None = 0, EBSD = 1, EDS = 2, SEM = 4 }

    public enum AcquisitionState { Undefined, Done, Error }

    public enum AutoLockMode { }

    public class AcquisitionProgress
    {
        public int ProgressPercentage { get; internal set; }
    }

    public class AcquisitionStatus
    {
        public AcquisitionState State { get; internal set; }
    }

    public class ExperimentProgressEventArgs : EventArgs
    {
        public AcquisitionProgress AcquisitionProgress { get; } = new AcquisitionProgress();
    }

    public class ExperimentFinishedEventArgs : EventArgs
    {
        public AcquisitionStatus AcquisitionStatus { get; } = new AcquisitionStatus();
    }

    public interface IAcquisitionClient
    {
        event EventHandler Starting;
        event EventHandler<ExperimentProgressEventArgs> ProgressChanged;
        event EventHandler<ExperimentFinishedEventArgs> Finished;
        string SiteName { get; set; }
        string CurrentSite { get; }
        AcquisitionType AcquisitionType { get; set; }
        void StartAcquisition();
        void StartAcquisition(string name);
        void StopAcquisition();
    }

    public class Session
    {
        public static Session Connect(string address)
        {
            return new Session();
        }

        public IAcquisitionClient GetAcquisitionClient()
        {
            return new AcquisitionClient();
        }

        // The stand-in's clients and sessions hold nothing to give back: releasing and
        // disconnecting never wait for a running acquisition, and may be repeated.
        public void ReleaseAcquisitionClient(IAcquisitionClient client)
        {
        }

        public static void Disconnect(Session session)
        {
        }
    }

    public class AcquisitionClient : IAcquisitionClient
    {
        const int StepMilliseconds = 100;

        // The site AZtec is on, for every client.
        static string currentSite = "Site 1";

        readonly object eventLock = new object();
        bool stopped;

        public event EventHandler Starting;
        public event EventHandler<ExperimentProgressEventArgs> ProgressChanged;
        public event EventHandler<ExperimentFinishedEventArgs> Finished;

        public string SiteName
        {
            get { return currentSite; }
            set { currentSite = value; }
        }

        public string CurrentSite
        {
            get { return currentSite; }
        }

        public AcquisitionType AcquisitionType { get; set; }

        public void StartAcquisition()
        {
            StartAcquisition(null);
        }

        public void StartAcquisition(string name)
        {
            Console.WriteLine("AZtec: acquisition \"" + name + "\" on site \"" + SiteName + "\": " + AcquisitionType);
            lock (eventLock)
            {
                stopped = false;
            }
            AcquisitionType type = AcquisitionType;
            new Thread(() => Acquire(type)) { IsBackground = true }.Start();
        }

        // Once it returns, no event of this acquisition follows.
        public void StopAcquisition()
        {
            lock (eventLock)
            {
                stopped = true;
            }
        }

        void Acquire(AcquisitionType type)
        {
            var finished = new ExperimentFinishedEventArgs();
            finished.AcquisitionStatus.State = AcquisitionState.Error;
            if (type != AcquisitionType.None)
            {
                if (!Raise(() => Starting?.Invoke(this, EventArgs.Empty)))
                    return;
                for (int percent = 10; percent <= 100; percent += 10)
                {
                    var progress = new ExperimentProgressEventArgs();
                    progress.AcquisitionProgress.ProgressPercentage = percent;
                    if (!Raise(() => ProgressChanged?.Invoke(this, progress)))
                        return;
                }
                finished.AcquisitionStatus.State = AcquisitionState.Done;
            }
            Raise(() => Finished?.Invoke(this, finished));
        }

        // Waits one step, then raises the event unless the acquisition was stopped.
        bool Raise(Action raise)
        {
            Thread.Sleep(StepMilliseconds);
            lock (eventLock)
            {
                if (stopped)
                    return false;
                raise();
                return true;
            }
        }
    }
}
