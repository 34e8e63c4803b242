using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Threading;
using EasyAoi.Halcon;
using EasyAoi.Halcon.Framework;
using EasyAoi.Halcon.Framework.Comm;
using Stubs;
using Xunit;

// The plug-in keeps its socket and switches in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalmeDorTests
{
    /// <summary>The plug-in as the host joins it, against the PLC stand-ins on both stations' remote ports.</summary>
    public class PluginTests : IDisposable
    {
        private readonly Plc front = new Plc("127.0.0.1", Config.Instance.FrontRemotePort);
        private readonly Plc back = new Plc("127.0.0.1", Config.Instance.BackRemotePort);
        private readonly List<int> snapped = new List<int>();
        private IComm comm;

        public void Dispose()
        {
            comm?.CloseComm();
            front.Dispose();
            back.Dispose();
        }

        /// <summary>Composes the plug-in through MEF from the output folder, as the host does, and opens it.
        /// The catalog takes only the plug-in's file: the test runner's own assemblies don't load for MEF.</summary>
        private IComm Open(string station = "Front", bool priority = false, int delay = 0)
        {
            Config.Instance.FrontBackSystem = station;
            Config.Instance.isPriority = priority;
            Config.Instance.DefaultFrontCameraDelay = delay;
            comm = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "RalmeDor.dll")).GetExportedValue<IComm>();
            Assert.True(comm.OpenComm());
            return comm;
        }

        /// <summary>Triggers a wafer that the host inspects as given; true once it is finished and acknowledged.</summary>
        private bool Wafer(Plc plc, int id, int quality = 1, int colour = 2, int sign = 0)
        {
            CoreManager.Instance.Inspect = cellId =>
            {
                snapped.Add(cellId);
                return new Cell { CellId = cellId, Quality = quality, ColorClass = (ColorClass)colour, SignId = sign };
            };
            plc.Set(2005, 0);
            plc.Set(2011, id);
            plc.Set(2010, 1);
            return WaitFor(() => plc.Get(2005) == 1 && plc.Get(2010) == 0);
        }

        private static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        [Fact]
        public void LoadsOpensOnTheFrontStationAndHandlesAWafer()
        {
            Open();
            Assert.Equal("RalmeDor", comm.DisplayName);
            bool handleSet = false;
            Action<Cell, AutoResetEvent[], int> host = (cell, handles, index) =>
            {
                handleSet = handles[index].WaitOne(0);
                handles[index].Set();
            };
            CoreManager.Instance.OnFrontProcessFinished += host; // after the plug-in's handler
            try
            {
                Assert.True(WaitFor(() => front.Get(2000) == 1));
                Assert.True(Wafer(front, 300, quality: 1, colour: 2));
                // The handle is set after the finish word is sent: wait for the host's handler.
                Assert.True(WaitFor(() => handleSet));
            }
            finally
            {
                CoreManager.Instance.OnFrontProcessFinished -= host;
            }
            Assert.Equal(new[] { 1, 2, 300, 1 }, new[] { front.Get(2002), front.Get(2003), front.Get(2004), front.Get(2005) });
            Assert.Equal(new[] { 300 }, snapped);
        }

        [Fact]
        public void TheBackStationUsesTheBackSettings()
        {
            // The front station's local port is taken: the back station must not need it.
            using var frontLocal = new Plc("127.0.0.1", Config.Instance.FrontLocalPort);
            Open("Back");
            Assert.True(WaitFor(() => back.Get(2000) == 1));
            Assert.True(Wafer(back, 300, quality: 3));
            Assert.Equal(new[] { 3, 300 }, new[] { back.Get(2002), back.Get(2004) });
            Assert.Equal(new[] { 0, 0, 0 }, new[] { front.Get(2000), front.Get(2002), front.Get(2005) });
        }

        [Fact]
        public void ResultWordsFollowTheSignModeAndTheUnknownColour()
        {
            // Plain mode first: OpenComm in sign mode sets a static switch that nothing clears.
            Open();
            Assert.True(Wafer(front, 300, quality: 1, colour: (int)ColorClass.Unkown, sign: 5));
            Assert.Equal(new[] { 1, 0x20 }, new[] { front.Get(2002), front.Get(2003) });
            comm.CloseComm();

            Open(priority: true);
            Assert.True(Wafer(front, 301, quality: 1, colour: 3, sign: 5));
            Assert.Equal(new[] { 5, 3 }, new[] { front.Get(2002), front.Get(2003) });
            Assert.True(Wafer(front, 302, quality: 2, colour: (int)ColorClass.Unkown, sign: 0));
            Assert.Equal(new[] { 2, 0x20 }, new[] { front.Get(2002), front.Get(2003) });
        }

        [Fact]
        public void ARepeatedWaferIdIsNeitherSnappedNorAcknowledged()
        {
            Open();
            Assert.True(Wafer(front, 300));
            Assert.False(Wafer(front, 300, quality: 4), "a repeated id was handled");
            Assert.Equal(1, front.Get(2010));
            Assert.True(Wafer(front, 301, quality: 4));
            Assert.Equal(new[] { 300, 301 }, snapped);
        }

        [Fact]
        public void TheCameraDelayRunsAndBlocksForAtLeastItsTime()
        {
            Open(delay: 50);
            Assert.True(Wafer(front, 300));
            // Timers count on Environment.TickCount64: the same clock measures the wait.
            long start = Environment.TickCount64;
            global::RalmeDor.RalmeDor.Delay.Instance.DelayMs(200);
            Assert.True(Environment.TickCount64 - start >= 200);
        }

        [Fact]
        public void ClosesAndReopensOnTheSamePort()
        {
            Open();
            Assert.True(Wafer(front, 300));
            Assert.True(comm.CloseComm());
            Assert.True(comm.OpenComm());
            Assert.True(Wafer(front, 300), "the first wafer after reopening was not handled");
        }
    }
}
