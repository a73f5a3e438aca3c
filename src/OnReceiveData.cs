/*
 * Turns each received byte array into a DataNotify event; with no subscriber attached, the data is
 * dropped.
 */
using System;
using static As226.Bridge;

namespace As226
{
    /// <summary>
    /// 数据接收监听器的实现，把收到的数据以 DataNotify 转发给事件订阅者
    /// </summary>
    public class OnReceiveData : OnDataReceiveListener
    {
        public event EventHandler onDataReceiveEventHandler;

        public void OnDataReceive(byte[] data)
        {
            onDataReceiveEventHandler?.Invoke(this, new DataNotify(data));
        }
    }
}
