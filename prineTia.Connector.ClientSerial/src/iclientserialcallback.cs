/*
 * Declares the notifications a serial client raises: errors, a connection with its parameters,
 * closure, received bytes with their length, and send confirmation by packet identifier.
 */
using System;
using prineTia.Framework;

namespace prineTia.Connector.ClientSerial
{
    public interface IClientSerialCallback
    {
        // 当错误发生时回调
        void OnSerialError(eTransportError error, string message);

        // 当连接成功时回调
        void OnSerialConnected(ClientSerialParams serialParams);

        // 当连接被关闭时回调
        void OnSerialClosed();

        // 收到数据回调
        void OnDataReceived(Byte[] data, int length);

        // 确认消息发送出去回调
        void OnPacketSent(Guid packetUid);
    }
}
