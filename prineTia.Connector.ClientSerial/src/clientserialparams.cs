/*
 * Builds a serial port configuration from a parameter dictionary. The constructor reads each
 * setting by key: port name, baud rate, data bits, parity, stop bits and flow control.
 */
using System;
using System.IO.Ports;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Connector.ClientSerial
{
    public class ClientSerialParams
    {
		/// <summary>
		/// 串口名称, 有如"/dev/tty3"、"com3"形式的字符串. 
		/// </summary>
		public string PortName;
		
		/// <summary>
		/// 传输速率
		/// </summary>
		public int BaudRate;
		
		/// <summary>
		/// 奇偶校验
		/// </summary>
		public Parity Parity;
		
		/// <summary>
		/// 数据位数.
		/// 有效范围为:5, 6, 7, 8
		/// </summary>
		public int DataBits;
		
		/// <summary>
		/// 停止位数
		/// </summary>
		public StopBits StopBits;

		/// <summary>
		/// 流量控制标志
		/// </summary>
		public Handshake Handshake;

        public ClientSerialParams(xParamDictionary paramDic_)
        {
            PortName = paramDic_.ParamString("port_name", null);
            BaudRate = paramDic_.ParamInt("baud_rate", null);
            DataBits = paramDic_.ParamInt("data_bits", null);
            // Parity and stop bits are parsed case-insensitively by enum member name, so "even"
            // gives Parity.Even. An unknown name makes Enum.Parse throw.
            Parity   = (Parity)Enum.Parse(typeof(Parity), paramDic_.ParamString("parity", null), true);
            StopBits = (StopBits)Enum.Parse(typeof(StopBits), paramDic_.ParamString("stop_bits", null), true);
            var handshakes = new [] {
                new { key = "none", val = Handshake.None },
                new { key = "xon-xoff", val = Handshake.XOnXOff },
                new { key = "rts", val = Handshake.RequestToSend },
                new { key = "rts-xon-xoff", val = Handshake.RequestToSendXOnXOff },
            };
			var flowControl = paramDic_.ParamString("flow_control", null);
			// The flow control value is lowercased before matching the short aliases, so
			// "XON-XOFF" gives Handshake.XOnXOff.
			var handshake = handshakes.FirstOrDefault(arg => arg.key == flowControl.ToLower());
			// When no alias matches, the value falls back to a case-insensitive parse of the
			// Handshake member name, such as "RequestToSend".
			Handshake = handshake != null ? handshake.val : (Handshake)Enum.Parse(typeof(Handshake), flowControl, true);
        }
    }
}
