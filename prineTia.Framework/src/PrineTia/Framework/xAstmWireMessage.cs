/*
 * A storage on its way to the device over the E1381 link: its text cut into frames (frame numbers,
 * terminators and checksums set), handed out one by one and marked as the device acknowledges them.
 */
using System.Collections.Generic;

namespace prineTia.Framework;

public class xAstmWireMessage
{
    private List<xAstm1381Frame> m_frames;
    private int m_nextFrame = 0;

    public xAstmStorage Storage { get; }
    public object SyncRoot { get; } = new object();

    public xAstmWireMessage(xAstmStorage storage_, eAstm1381FrameFlags flags_, eAstm1381FrameSize frameSize_)
    {
        Storage = storage_;
        PacketBuffer pb = storage_.Serialize(new PacketBuffer());
        pb.ReadPosition = 0;
        m_frames = xAstm1381Frame.MakeFrames(frameSize_, storage_.RecordDelimiter, pb, flags_);
    }

    /// <summary>
    /// Every frame has been acknowledged.
    /// </summary>
    public bool WasMessageSent => m_frames.TrueForAll(frame => frame.wasAcknowledged);

    /// <summary>
    /// Marks the frame last handed out by NextFrame as acknowledged.
    /// </summary>
    public void AcknowledgeLastFrame()
    {
        if (m_nextFrame > 0)
            m_frames[m_nextFrame - 1].wasAcknowledged = true;
    }

    /// <summary>
    /// The next frame to send, or null when all have been handed out.
    /// </summary>
    public xAstm1381Frame NextFrame()
    {
        return m_nextFrame < m_frames.Count ? m_frames[m_nextFrame++] : null;
    }
}
