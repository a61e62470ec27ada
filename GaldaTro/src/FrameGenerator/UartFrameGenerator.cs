/*
 * Builds an ordered list of UART frames and turns it into the byte blocks that go out, then takes
 * the results that come back. Callers first append frames with AddFrame or AddResponseFrame. They
 * then take a slice of the list as packed three-byte descriptors plus concatenated payload bytes.
 * The received bytes go back into the subscriber frames through LoadGetFrameAnswer or
 * LoadFrameAnswer, and finally CheckSubscribers or CheckSubscribers2 scans those frames for the
 * first error code. All steps share UartFrames and address frames by zero-based position in it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GaldaTro.FrameGenerator
{
    /// <summary>
    /// Special Uart Frame Generator class
    /// </summary>
    public class UartFrameGenerator : FrameGenerator
    {
        //---------------------------------------------------------------------------------------------------
        public UartFrameGenerator() : base(BasicFrame.InterfaceType.Uart)
        {
            // Starts empty. Every Add method appends here, and every later method indexes into it,
            // so frame order is the order of the Add calls.
            this.UartFrames = new ObservableCollection<UartFrame>();
        }

        //---------------------------------------------------------------------------------------------------
        public override int AddFrame(BasicFrame.FrameType dir, byte[] data, BasicFrame.DelayTime delay, bool check=false)
        {
            // ResponseLength keeps whatever UartFrame starts with; use the overload with
            // responseLength when the frame should announce an answer.
            UartFrame frame = new UartFrame(dir)
            {
                Data = data,
                Delay = delay,
                CheckAck = check
            };
            UartFrames.Add(frame);
            // The count after adding is the new frame's index plus one; the first frame added to
            // an empty list returns 1 and sits at index 0.
            return UartFrames.Count;
        }

        //---------------------------------------------------------------------------------------------------
        public int AddFrame(BasicFrame.FrameType dir, byte[] data, BasicFrame.DelayTime delay, byte responseLength, bool check = false)
        {
            // A non-zero responseLength here makes GetFrameDescriptors set 0x40 on the next
            // Subscriber frame's control byte.
            UartFrame frame = new UartFrame(dir)
            {
                Data = data,
                Delay = delay,
                ResponseLength = responseLength,
                CheckAck = check
            };
            UartFrames.Add(frame);
            return UartFrames.Count;
        }

        //---------------------------------------------------------------------------------------------------
        public int AddResponseFrame(BasicFrame.DelayTime delay, byte responseLength, bool check = true)
        {
            // The payload is only a placeholder of responseLength bytes. LoadGetFrameAnswer later
            // writes into this array in place, while LoadFrameAnswer replaces it. CheckAck
            // defaults to true, so CheckSubscribers2 inspects this frame unless the caller passes
            // false.
            UartFrame frame = new UartFrame(BasicFrame.FrameType.Subscriber)
            {
                Delay = delay,
                ResponseLength = responseLength,
                CheckAck = check
            };
            frame.Data = new byte[responseLength];
            for (int n = 0; n < responseLength; n++)
            {
                // Uses 0xCC, the same value LoadGetFrameAnswer writes for bytes the answer does
                // not reach; a responseLength of 0 gives an empty array.
                frame.Data[n] = 0xCC;
            }
            UartFrames.Add(frame);
            return UartFrames.Count;
        }

        //---------------------------------------------------------------------------------------------------
        public byte[] GetFrameDescriptors(int startIndex, int count)
        {
            // Each frame takes a control byte followed by two length bytes whose order depends on
            // the frame type. Nothing checks the range here, so startIndex + count must not exceed
            // the frame count.
            byte[] descriptors = new byte[3 * count];   // 2 length uint + 1 control information
            // Carries state between frames: it is armed by a non-Subscriber frame with a non-zero
            // ResponseLength and consumed by the next Subscriber.
            bool expectResponse = false;                // a response of previous
            int i = 0;

            for (int n = 0; n < count; n++)
            {
                // The control byte starts as the delay value, and the type bits below are OR'd on
                // top of it.
                descriptors[i] = (byte)UartFrames[startIndex + n].Delay;
                // Any FrameType not listed keeps only the delay in its control byte and leaves
                // expectResponse as it was.
                switch (UartFrames[startIndex + n].FType)
                {
                    case BasicFrame.FrameType.Subscriber:
                        descriptors[i] |= 0x80;
                        // Example: a PublisherOnly frame with 5 data bytes and ResponseLength 3,
                        // followed by a 3-byte Subscriber, gives delay|0x30, 5, 3, then
                        // delay|0x80|0x40, 0, 3.
                        if (expectResponse)
                        {
                            descriptors[i] |= 0x40;
                        }
                        expectResponse = false;
                        break;
                    case BasicFrame.FrameType.PublisherOnly:
                        descriptors[i] |= 0x30;
                        expectResponse = false;
                        break;
                    case BasicFrame.FrameType.Reset:
                        descriptors[i] |= 0x10;
                        expectResponse = false;
                        break;
                    case BasicFrame.FrameType.RepeatControl:
                        descriptors[i] |= 0x50;
                        expectResponse = false;
                        break;
                }
                i++;
                if(UartFrames[startIndex + n].FType == BasicFrame.FrameType.Subscriber)
                {
                    // A Subscriber sends nothing, so its first length byte is 0 and the second is
                    // the size of its placeholder Data, the number of bytes expected back.
                    descriptors[i++] = 0;
                    descriptors[i++] = (byte)UartFrames[startIndex + n].Data.Length;
                }
                else
                {
                    // Lengths are cast to byte and are carried modulo 256; a 300-byte payload
                    // would be described as 44.
                    descriptors[i++] = (byte)UartFrames[startIndex + n].Data.Length;
                    descriptors[i++] = (byte)UartFrames[startIndex + n].ResponseLength;
                    // A zero ResponseLength leaves the flag as the switch set it, which is false
                    // for every listed type.
                    if (UartFrames[startIndex + n].ResponseLength != 0)
                    {
                        expectResponse = true;
                    }
                }
            }
            return descriptors;
        }

        //---------------------------------------------------------------------------------------------------
        public byte[] GetFrameData(int start, int count)
        {
            // Unlike GetFrameDescriptors, this checks the upper end, throwing before any copying
            // when start + count is beyond the frame count.
            if ((start + count) > UartFrames.Count) { throw new ArgumentException(); }
            // determine length
            int len = 0;
            // A first pass sums payload sizes so the buffer is allocated once; frames of 4, 0 and
            // 3 bytes give a 7-byte buffer with the third frame at offset 4.
            for (int n = 0; n < count; n++)
            {
                len = len + UartFrames[start + n].Data.Length;
            }

            byte[] buffer = new byte[len];
            int pt = 0;
            for (int n = 0; n < count; n++)
            {
                UartFrames[start + n].Data.CopyTo(buffer, pt);
                pt = pt + UartFrames[start + n].Data.Length;
            }

            return buffer;
        }

        //---------------------------------------------------------------------------------------------------
        public byte[] GetSubscribers()
        {
            byte[] list = new byte[UartFrames.Count(frame => frame.FType == BasicFrame.FrameType.Subscriber)];
            int j = 0;

            for (int n = 0; n < UartFrames.Count; n++)
            {
                if (UartFrames[n].FType == BasicFrame.FrameType.Subscriber)
                {
                    // Stores the frame's position in UartFrames, not its data; frames
                    // PublisherOnly, Subscriber, Reset, Subscriber give {1, 3}.
                    list[j++] = (byte)n;
                }
            }
            return list;
        }

        //---------------------------------------------------------------------------------------------------
        public int GetFrameLength(int index)
        {
            // An index at or past the end gives -1 instead of throwing; with three frames, index 3
            // returns -1.
            if (index < UartFrames.Count)
            {
                return UartFrames[index].Data.Length;
            }
            else
            {
                return -1;
            }
        }

        //---------------------------------------------------------------------------------------------------
        public void LoadGetFrameAnswer(int startIndex, byte[] answer)
        {
            // pos walks through answer while startIndex walks through the frames, so the answer is
            // spread over consecutive Subscriber frames in list order.
            int pos = 0;

            // The loop stops once every answer byte is placed, so later Subscribers are untouched;
            // an empty answer changes nothing.
            while (pos < answer.Length)
            {
                // Non-Subscriber frames consume no answer bytes.
                if (UartFrames[startIndex].FType == BasicFrame.FrameType.Subscriber )
                {
                    for (int n = 0; n < UartFrames[startIndex].Data.Length; n++)
                    {
                        if (pos < answer.Length)
                        {
                            // Writes into the existing Data array, so each Subscriber keeps the
                            // length it was given when added.
                            UartFrames[startIndex].Data[n] = answer[pos];
                        }
                        else
                        {
                            // When the answer runs out inside a frame, its remaining bytes get
                            // 0xCC. Subscribers of 2 and 3 bytes with a 4-byte answer end as a0 a1
                            // and a2 a3 0xCC.
                            UartFrames[startIndex].Data[n] = 0xCC;
                        }
                        pos++;
                    }
                }
                startIndex++;
                // Answer bytes left after the last frame are dropped.
                if (startIndex >= UartFrames.Count)
                {
                    break;
                }
            }
        }

        //---------------------------------------------------------------------------------------------------
        public void LoadFrameAnswer(int startIndex, byte[] answer)
        {
            // load the complete answer into the subscriber at index
            UartFrames[startIndex].Data = (byte[])answer.Clone();
        }

        //---------------------------------------------------------------------------------------------------
        public override byte CheckSubscribers()
        {
            // Returns at the first Subscriber that is empty or does not start with LinAck, so
            // later errors go unreported; other frame types are ignored.
            foreach (var frame in UartFrames)
            {
                if (frame.FType == BasicFrame.FrameType.Subscriber)
                {
                    // handle error codes form Programming Node (HI)
                    if (frame.Data == null || frame.Data.Length == 0)
                    {
                        // An empty or null Subscriber payload is reported as 0.
                        return 0;
                    }
                    if (!IsAck(frame.Data[0]))
                    {
                        // The failing first byte itself is the returned error code.
                        return frame.Data[0];
                    }
                }
            }
            // Reached when every Subscriber starts with LinAck, including when there are no
            // Subscribers.
            return BasicFrame.LinAck;
        }

        //---------------------------------------------------------------------------------------------------
        public short CheckSubscribers2()
        {
            foreach (var frame in UartFrames)
            {
                // Only Subscribers with CheckAck set are inspected.
                if (frame.FType == BasicFrame.FrameType.Subscriber && frame.CheckAck)
                {
                    // handle error codes form Programming Node (HI)
                    if (frame.Data == null || frame.Data.Length != 4 || frame.Data[1] != 0x81)  // Answer[0], PN-Command Response
                    {
                        // An inspected Subscriber that is not exactly 4 bytes long, or whose
                        // second byte is not 0x81, ends the scan with -1.
                        return -1;
                    }
                    // Bytes 2 and 3 form a big-endian code, so 0x01, 0x02 gives 258. Codes from
                    // 0x8000 up come out negative after the cast, so 0xFF, 0xFF gives -1.
                    short answer = (short)(frame.Data[2] * 256 + frame.Data[3]);
                    if (answer != 0)
                    {
                        return answer;
                    }
                }
            }
            // 0 means every inspected Subscriber held a well-formed answer with code 0, or none
            // was inspected.
            return 0;
        }

        //---------------------------------------------------------------------------------------------------
        private static bool IsAck(byte b)
        {
            if (b == BasicFrame.LinAck)
            {
                return true;
            }
            
            return false;
        }
    }
}
