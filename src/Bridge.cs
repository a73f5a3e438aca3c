using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace As226
{
    /// <summary>
    /// Process-wide single serial connection; callers reach it only through Instance, and every
    /// window shares the same port and listener.
    /// </summary>
    public class Bridge
    {
        //单例
        public static Bridge Instance
        {
            get { return Nested.instance; }
        }

        /// <summary>
        /// Nested holder so the instance is created on first access to Instance, with
        /// initialization ordering handled by the CLR.
        /// </summary>
        private class Nested
        {
            internal static readonly Bridge instance = new Bridge();
        }

        private SerialPort serialPort;//串口对象

        public string PortName;//端口名
        private OnDataReceiveListener onDataReceiveListener;//监听器
        private Task lastDelivery = Task.CompletedTask;//上一块数据的转发

        /// <summary>
        /// 连接
        /// </summary>
        public void Connect(String portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, OnDataReceiveListener onDataReceiveListenerParams = null)
        {
            // An existing port is closed and dropped before reopening; if it was not open, the old
            // object is simply replaced.
            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                    serialPort = null;
                }
            }
            serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);//创建串口对象
            serialPort.Open();//打开串口
            // The handler is attached to the new port object, so a replaced port leaves no handler
            // behind on this instance.
            serialPort.DataReceived += OnDataReceive;//添加数据接受监听
            this.PortName = portName;
            // A null listener is accepted here; received data is then read and dropped.
            this.onDataReceiveListener = onDataReceiveListenerParams;//赋值监听器
        }

        /// <summary>
        /// 返回连接状态
        /// </summary>
        public Boolean IsConnected()
        {
            // Reports only whether a port name is recorded, not whether the port is currently
            // open.
            return PortName != null;
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void UnConnect()
        {
            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                    serialPort = null;
                }
            }
            this.PortName = null;
        }

        /// <summary>
        /// 发送
        /// </summary>
        public void Send(byte[] data)
        {
            // Null or empty payloads and a missing port are ignored silently rather than reported.
            if (data == null || data.Length == 0)
            {
                return;
            }
            if (serialPort == null)
            {
                return;
            }
            // A port that is known but closed is reopened before writing.
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }
            serialPort.Write(data, 0, data.Length);
        }

        /// <summary>
        /// 数据接收处理
        /// </summary>
        private void OnDataReceive(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the serial port's event thread; the buffer is sized from BytesToRead once and
            // cut to what Read returns, so bytes arriving meanwhile wait for the next event.
            byte[] buffer = new byte[serialPort.BytesToRead];
            Array.Resize(ref buffer, serialPort.Read(buffer, 0, buffer.Length));
            // The listener runs on a thread-pool task after the one for the previous chunk, so it
            // must marshal to the UI thread itself and sees chunks in order.
            lastDelivery = lastDelivery.ContinueWith(t =>
            {
                onDataReceiveListener?.OnDataReceive(buffer);
            });
        }

        /// <summary>
        /// 数据接收监听器
        /// </summary>
        public interface OnDataReceiveListener
        {
            void OnDataReceive(byte[] data);
        }
        public class DataNotify : EventArgs
        {
            public byte[] data;
            public DataNotify(byte[] data)
            {
                this.data = data;
            }
        }
    }
}
