/*
 * Links the inspection core to a remote peer over UDP. OpenComm reads the front or back addresses
 * from Config, binds one socket, subscribes to CoreManager's finish event and starts two
 * background loops. One loop sends a fixed heartbeat frame each second. The other polls the peer,
 * asks for a wafer id when a reply allows it, and starts an asynchronous front snap for each new
 * id. Each processed cell is sent back as four result frames. The socket, endpoints and run flag
 * are static, so all instances share them, and CloseComm clears the flag before closing the socket
 * so the loops end.
 */
using System;
using System.ComponentModel.Composition;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EasyAoi.Halcon;
using EasyAoi.Halcon.Framework;
using EasyAoi.Halcon.Framework.Comm;
using EasyAoi.Halcon.Utility.Logging;

namespace RalmeDor
{
    /// <summary>
    /// MEF exports this class under the IComm contract, so a container that imports IComm can
    /// compose it.
    /// </summary>
    [Export(typeof(IComm))]
    public class RalmeDor : IComm
    {
        #region Properties

        public string DisplayName { get => "RalmeDor"; }
        /// <summary>
        /// 通讯是否正常
        /// </summary>
        public bool IsCommOn { get; set; } = false;
        /// <summary>
        /// 正面触发事件
        /// </summary>
        public event GetTriggerEventHandler OnTrigger;

        #endregion

        #region Functions
        /// <summary>
        /// 正面UDP通讯套接字
        /// </summary>
        private static Socket FrontAOI;
        /// <summary>
        /// 远端地址
        /// </summary>
        private static EndPoint frontPoint;

        /// <summary>
        /// Does no work; all setup happens in OpenComm.
        /// </summary>
        public void Init()
        {

        }
        /// <summary>
        /// 打开通讯
        /// </summary>
        /// <returns></returns>
        public bool OpenComm()
        {
            // The subscription is made before the socket is bound, which is why the catch below
            // must remove it again on failure.
            CoreManager.Instance.OnFrontProcessFinished += OnFrontProcessFinished;
            CoreManager.Instance.InitAsyncProcess();
            // Any value other than the exact string "Front" selects the back-side addresses.
            if (Config.Instance.FrontBackSystem == "Front")
            {
                LocalIpAddr = Config.Instance.FrontLocalIpAddr;
                LocalPort = Config.Instance.FrontLocalPort;
                IpAddr = Config.Instance.FrontRemoteIpAddr;
                Port = Config.Instance.FrontRemotePort;
            }
            else
            {
                LocalIpAddr = Config.Instance.BackLocalIpAddr;
                LocalPort = Config.Instance.BackLocalPort;
                IpAddr = Config.Instance.BackRemoteIpAddr;
                Port = Config.Instance.BackRemotePort;

            }
            // isSign is only ever set to true in this class. When it is set, SendResult reports a
            // positive SignId in place of Quality.
            if (Config.Instance.isPriority)
            {
                isSign = true;
            }
            FrontAOI = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // IPAddress.Parse throws on a malformed address, and Bind throws if the local port
                // is taken; either one leads to the cleanup below.
                FrontAOI.Bind(new IPEndPoint(IPAddress.Parse(LocalIpAddr), LocalPort));
                frontPoint = new IPEndPoint(IPAddress.Parse(IpAddr), Port);
            }
            catch (Exception)
            {
                // A failed open leaves nothing behind, so that it can be tried again.
                FrontAOI.Close();
                CoreManager.Instance.OnFrontProcessFinished -= OnFrontProcessFinished;
                CoreManager.Instance.DisposeAsyncProcess();
                throw;
            }
            // isRun must be true before the loops start, because each loop checks it first and
            // would exit at once otherwise.
            isRun = true;
            //写入心跳
            Thread writeHeartBeat = new Thread(frontSendMsg);
            // The thread only launches two tasks and then ends, so OpenComm returns without
            // waiting for any traffic.
            writeHeartBeat.Start();
            Log.Debug("system is online!");
            return true;
        }
        /// <summary>
        /// Holds the id of the last wafer that triggered a snap. Because it starts at 0, a wafer id
        /// of 0 is never acted on until a different id has arrived.
        /// </summary>
        private int lastID = 0; //记录上一次waferid
        /// <summary>
        /// These defaults are replaced by Config values in OpenComm before the socket is bound.
        /// </summary>
        private static string LocalIpAddr = "";
        private static int LocalPort = 7001;
        private static string IpAddr = "";
        private static int Port = 7000;
        //总开关
        private static bool isRun = false;
        /// <summary>
        /// Static like isRun, so it is shared by every instance.
        /// </summary>
        private static bool isSign = false;
        /// <summary>
        /// 正面向IPC请求结果函数与发送结果
        /// </summary>
        private void frontSendMsg()
        {
            //写入心跳
            Task.Factory.StartNew(() => {
                // The frame is built once and sent unchanged on every pass.
                byte[] bytes = { 0x80, 0x00, 0x02, 0x00, 0x01, 0x00, 0x00, 0x0d, 0x00, 0x00, 0x01, 0x02, 0x82, 0x07, 0xD0, 0x00, 0x00, 0x01, 0x00, 0x01 };
                while (isRun)
                {
                    try
                    {
                        // The sleep comes after the send inside the try, so after a failed send
                        // the loop retries without waiting.
                        FrontAOI.SendTo(bytes, frontPoint);
                        Thread.Sleep(1000);
                    }
                    catch (Exception)
                    {
                        Log.Debug("心跳写入异常");
                        // MessageBox.Show blocks this task until the box is closed, so no
                        // heartbeat is sent while it is open.
                        System.Windows.MessageBox.Show("心跳写入异常");
                    }
                }
            });
            //正面请求结果
            Task.Factory.StartNew(() => {
                while (isRun)
                {
                    // Each pass rebuilds the request and sends it again. There is no pause between
                    // passes, so a reply that does not allow a snap leads straight to a new
                    // request.
                    byte[] request = { 0x80, 0x00, 0x02, 0x00, 0x01, 0x00, 0x00, 0x0d, 0x00, 0x00, 0x01, 0x01, 0x82, 0x07, 0xDA, 0x00, 0x00, 0x01 };
                    try
                    {
                        FrontAOI.SendTo(request, frontPoint);
                        byte[] recBytes = new byte[16];
                        while (true)
                        {
                            // ReceiveFrom replaces frontPoint with the sender's endpoint, so later
                            // sends go to whichever host replied last.
                            FrontAOI.ReceiveFrom(recBytes, ref frontPoint);
                            // Replies are read into a 16-byte buffer and discarded until byte 11
                            // equals 0x01.
                            if (recBytes[11] == 0x01)
                            {
                                break;
                            }
                        }
                        // The exchange goes on only when bytes 14 and 15 are 0x00 and 0x01;
                        // otherwise the outer loop sends a new request.
                        if (recBytes[14] == 0x00 && recBytes[15] == 0x01)
                        {
                            // The delay blocks this polling task; a zero or negative setting skips
                            // it.
                            if (Config.Instance.DefaultFrontCameraDelay > 0) Delay.Instance.DelayMs(Config.Instance.DefaultFrontCameraDelay);
                            byte[] tellIpcTakePic = { 0x80, 0x00, 0x02, 0x00, 0x01, 0x00, 0x00, 0x0d, 0x00, 0x00, 0x01, 0x01, 0x82, 0x07, 0xDB, 0x00, 0x00, 0x01 };   //告诉IPC拍照
                            FrontAOI.SendTo(tellIpcTakePic, frontPoint);
                            byte[] recWaferIdBytes = new byte[16];
                            while (true)
                            {
                                FrontAOI.ReceiveFrom(recWaferIdBytes, ref frontPoint);
                                if (recWaferIdBytes[11] == 0x01)
                                {
                                    break;
                                }
                            }
                            byte[] waferId = new byte[2];
                            // Bytes 14 and 15 of the reply hold the wafer id, high byte first. For
                            // example, 0x01 0x2C becomes 300.
                            Array.Copy(recWaferIdBytes, 14, waferId, 0, 2);
                            // A repeated id is ignored, so the same wafer reported on several
                            // polls triggers a single snap and a single acknowledgement.
                            if (lastID != WaferIdHexToInt(waferId, 2))
                            {
                                lastID = WaferIdHexToInt(waferId, 2);
                                Log.Debug("Get Triger. WafterId is " + BitConverter.ToString(waferId));
                                Log.Debug("Start Async Snap Image");
                                CoreManager.Instance.SnapFrontImageAsync(WaferIdHexToInt(waferId, 2));
                                Log.Debug("End Async Snap Image");
                                byte[] tellIPCPOK = { 0x80, 0x00, 0x02, 0x00, 0x01, 0x00, 0x00, 0x0d, 0x00, 0x00, 0x01, 0x02, 0x82, 0x07, 0xDA, 0x00, 0x00, 0x01, 0x00, 0x00 };
                                // The acknowledgement is sent only for a new id, after the snap
                                // has been started.
                                FrontAOI.SendTo(tellIPCPOK, frontPoint);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Log.Debug("通讯异常");
                        System.Windows.MessageBox.Show("通讯异常");
                    }
                }
            });
        }
        /// <summary>
        /// 发送结果(正面)
        /// </summary>
        /// <param name="cell"></param>
        private void SendResult(Cell cell)
        {
            try
            {
                int resultColor = 0;
                // All four frames share one layout, and the value goes in the last two bytes. Only
                // byte 19 (or bytes 18 and 19 for the id) is rewritten below.
                byte[] resultByte = { 0x80, 0x00, 0x02, 0x00, 0x01, 0x00, 0x00, 0x0d, 0x00, 0x00, 0x01, 0x02, 0x82, 0x07, 0xD2, 0x00, 0x00, 0x01, 0x00, 0x01 };
                byte[] resultByteColor = { 0x80, 0x00, 0x02, 0x00, 0x01, 0x00, 0x00, 0x0d, 0x00, 0x00, 0x01, 0x02, 0x82, 0x07, 0xD3, 0x00, 0x00, 0x01, 0x00, 0x02 };
                byte[] resultByteFinish = { 0x80, 0x00, 0x02, 0x00, 0x01, 0x00, 0x00, 0x0d, 0x00, 0x00, 0x01, 0x02, 0x82, 0x07, 0xD5, 0x00, 0x00, 0x01, 0x00, 0x01 };
                byte[] wfID = new byte[2];
                // The id is written high byte first, so CellId 300 gives 0x01 0x2C at bytes 18 and
                // 19.
                WaferIdIntToByte(wfID, cell.CellId);
                byte[] resultByteWID = { 0x80, 0x00, 0x02, 0x00, 0x01, 0x00, 0x00, 0x0d, 0x00, 0x00, 0x01, 0x02, 0x82, 0x07, 0xD4, 0x00, 0x00, 0x01, 0x00, 0x00 };
                resultByteWID[18] = wfID[0];
                resultByteWID[19] = wfID[1];
                if (isSign)
                {
                    // A SignId of zero or less falls back to Quality, so Quality is sent unless a
                    // positive sign has been set.
                    if (cell.SignId > 0)
                    {
                        resultByte[19] = (byte)cell.SignId;
                        resultColor = cell.SignId;
                    }
                    else
                    {
                        // Casting to byte keeps only the low 8 bits of the value.
                        resultByte[19] = (byte)cell.Quality;
                        resultColor = cell.Quality;
                    }
                    resultByteColor[19] = (byte)cell.ColorClass;
                }
                else
                {
                    resultByte[19] = (byte)cell.Quality;
                    resultByteColor[19] = (byte)cell.ColorClass;
                    resultColor = cell.Quality;
                }
                // This check comes after both branches, so it overrides whichever color byte was
                // set above.
                if (cell.ColorClass == ColorClass.Unkown)
                {
                    //如果颜色为未知颜色，换成为奇怪颜色
                    resultByteColor[19] = 0X20;  //如果未识别，给0X20
                }
                // The frames go out in a fixed order (quality, color, id, finish), with 5 ms
                // between each.
                FrontAOI.SendTo(resultByte, frontPoint);
                Thread.Sleep(5);
                FrontAOI.SendTo(resultByteColor, frontPoint);
                Thread.Sleep(5);
                FrontAOI.SendTo(resultByteWID, frontPoint);
                Thread.Sleep(5);
                FrontAOI.SendTo(resultByteFinish, frontPoint);
                Log.Debug($"Send Result and Quailty is {resultColor} and color is {cell.ColorClass}");
            }
            catch (Exception e)
            {
                // Any failure, including a socket that is already closed, is logged and swallowed,
                // so the caller always continues.
                Log.Debug(e.ToString());
            }

        }

        /// <summary>
        /// 关闭通讯
        /// </summary>
        /// <returns></returns>
        public bool CloseComm()
        {
            // Resetting lastID lets the next session act on the same wafer id that ended this one.
            lastID = 0;
            //总开关
            isRun = false;
            try
            {
                Log.Debug("开始关闭ZheWei通讯（正面）");
                // Closing the socket makes any blocked ReceiveFrom or SendTo in the worker tasks
                // throw. With isRun already false, those loops then end. Errors during close are
                // ignored, and a failing Shutdown (an unconnected UDP socket on Linux) still lets the
                // socket be closed.
                try { FrontAOI.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                FrontAOI.Close();
                FrontAOI.Dispose();  //关闭前置通讯
                Log.Debug("成功关闭ZheWei通讯（正面）");
            }
            catch (Exception)
            {
            }
            // The heartbeat loop checks isRun only after its one-second sleep. This pause spans
            // that interval before the core's async process is disposed.
            Thread.Sleep(1000);
            CoreManager.Instance.OnFrontProcessFinished -= OnFrontProcessFinished;
            Log.Debug("关闭ZheWei通讯完成）");
            // DisposeAsyncProcess runs after unsubscribing, so no further finish events reach
            // SendResult through this handler.
            CoreManager.Instance.DisposeAsyncProcess();
            return true;
        }
        /// <summary>
        /// 正面完成函数
        /// </summary>
        /// <param name="e"></param>
        /// <param name="resetEvent"></param>
        /// <param name="index"></param>
        private void OnFrontProcessFinished(Cell e, AutoResetEvent[] resetEvent, int index)
        {
            // SendResult catches its own errors, so the event below is always set, whether or not
            // the frames were sent.
            SendResult(e);
            // The event is chosen by the index CoreManager passed in, which ties this signal to
            // that particular call.
            resetEvent[index].Set();
        }
        /// <summary>
        /// WaferidToInt
        /// </summary>
        /// <param name="waferId"></param>
        /// <param name="waferIdNum"></param>
        /// <returns></returns>
        private int WaferIdHexToInt(byte[] waferId, int waferIdNum)
        {
            // Reads the bytes as one big-endian number: byte i is weighted by 256 raised to
            // (waferIdNum - 1 - i). For two bytes 0x01 0x2C that is 1×256 + 44 = 300.
            int result = 0;
            int weight = 1;
            for (int i = 0; i < waferIdNum; i++)
            {
                for (int j = 0; j < waferIdNum - 1 - i; j++)
                {
                    weight *= 256;
                }
                // Formatting a byte in decimal and parsing it back yields the byte's own value (0
                // to 255).
                result += Convert.ToInt32(waferId[i].ToString(), 10) * weight;
                weight = 1;
            }
            Log.Debug($"WaferIdAssiicToInt!  waferId[] = {BitConverter.ToString(waferId)}  waferIdInt = {result}");
            return result;
        }
        /// <summary>
        /// waferidIntToByte
        /// </summary>
        /// <param name="waferid"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private byte[] WaferIdIntToByte(byte[] waferid, int id)
        {
            // Fills the caller's array in place and also returns it.
            for (int i = 0; i < 2; i++)
            {
                // X4 pads to four hex digits, and each pass takes two of them as one byte. 300
                // gives "012C", so the bytes are 0x01 and 0x2C. An id above 65535 gives more than
                // four digits, and only the first four are used.
                waferid[i] = Convert.ToByte(id.ToString("X4").Substring(i * 2, 2), 16);
            }
            Log.Debug($"WaferIdIntToByte!  waferId[] = {BitConverter.ToString(waferid)}");
            return waferid;
        }

        /// <summary>
        /// Blocks the calling thread for a number of milliseconds, using a timer and an event. The
        /// timer and event are static, so only one wait can run at a time.
        /// </summary>
        public class Delay
        {
            /// <summary>
            /// 定时器
            /// </summary>
            private static System.Timers.Timer _timer = null;
            /// <summary>
            /// singleton
            /// </summary>
            private static Delay _instance = null;
            /// <summary>
            /// The instance is created lazily without a lock, and the constructor replaces the
            /// static timer each time it runs.
            /// </summary>
            public static Delay Instance { get => _instance ?? (_instance = new Delay()); }
            /// <summary>
            /// thread signal
            /// </summary>
            private static ManualResetEvent _manualResetEvent = new ManualResetEvent(false);
            /// <summary>
            /// init
            /// </summary>
            public Delay()
            {
                _timer = new System.Timers.Timer();
                // System.Timers.Timer throws if Interval is zero or less, so the first use needs a
                // positive configured delay.
                _timer.Interval = Config.Instance.DefaultFrontCameraDelay;
                _timer.Elapsed += (o, e) =>
                {
                    // Stopping the timer makes it fire only once per wait; the event then wakes
                    // DelayMs.
                    _timer.Stop();
                    _timer.Enabled = false;
                    _manualResetEvent.Set();
                };
            }
            /// <summary>
            /// 阻塞延时指定毫秒数
            /// </summary>
            public void DelayMs(int ms)
            {
                _timer.Start();
                // Setting Interval on a running timer restarts the countdown, so the wait lasts ms
                // from this point.
                _timer.Interval = ms;
                _timer.Enabled = true;
                _manualResetEvent.WaitOne();
                // The event is reset after waking, so the next call blocks again rather than
                // returning at once.
                _manualResetEvent.Reset();
            }
        }

        /// <summary>
        /// 发送拍照完成信号（暂时用不到）
        /// </summary>
        public void SendPhotoCompletionSignal()
        {
        }

        #endregion

    }
}
