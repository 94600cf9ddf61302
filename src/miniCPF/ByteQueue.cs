/*
 * Keeps a fixed ring of 512 preallocated 256-byte slots, so messages are queued without allocating
 * for each one. Enqueue copies the caller's bytes into the slot at head. Dequeue copies the slot
 * at tail into one shared return array. Both indices wrap modulo capacity, and count tells full
 * from empty because head equals tail in both states.
 */
using System;
using System.Collections;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Premium.IO;


namespace miniCPF
{
    public class ByteQueue
    {
        private const int defaultCapacity = 512;
        private const int defaultMessageLength = 256;

        private static byte[][] buffer;
        private static byte[] returnArray;
        private static int head;
        private static int tail;
        private static int count;
        private static int capacity;

        private static int i;

        public ByteQueue()
        {
            buffer = new byte[defaultCapacity][];

            for (i = 0; i < defaultCapacity; i++)
            {
                buffer[i] = new byte[defaultMessageLength];
            }

            returnArray = new byte[defaultMessageLength];
            
            capacity = defaultCapacity;
            head = 0;
            tail = 0;
            count = 0;
        }

        public int Count
        {
            get
            {
                return count;
            }
        }

        public void Clear()
        {
            count = 0;
            // Moving tail up to head drops every entry but leaves the old slot bytes in place;
            // later Enqueue calls overwrite them.
            tail = head;
        }

        public void Enqueue(byte[] byteArray)
        {
            if (count >= capacity)
            {
                throw new InvalidOperationException("Queue is full");
            }
            // Only byteArray.Length bytes are copied, so any bytes past them keep the slot's
            // earlier contents.
            Array.Copy(byteArray, buffer[head], byteArray.Length);

            // Example: with head at 511, (511 + 1) % 512 wraps it to 0.
            head = (head + 1) % capacity;
            count++;
        }

        public byte[] Dequeue()
        {
            // The same returnArray is handed out on every call, so a caller must use or copy it
            // before the next Dequeue.
            Array.Clear(returnArray, 0, returnArray.Length);

            if (count == 0)
            {
                throw new InvalidOperationException("Queue is empty");
            }
            Array.Copy(buffer[tail], returnArray, buffer[tail].Length);
            tail = (tail + 1) % capacity;
            count--;

            return returnArray;
        }
    }
}
