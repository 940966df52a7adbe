/*
 * One write queued by a connector: the packet's uid (Guid.Empty when nobody waits for it) and its bytes.
 */
using System;

namespace prineTia.Framework.Connector
{
    public class Packet
    {
        public Guid uid;
        public byte[] data;
    }
}
