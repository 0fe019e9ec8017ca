/*
 * Treats a named shared-memory region as a fixed array of 32-bit unsigned values. The constructor
 * sizes the region as Count times the unit size. GetAt and SetAt turn an index into a byte offset
 * and read or write that slot through WCShellMMF. Errors come back as 0 or false instead of
 * exceptions.
 */
using System;
using System.Text;
using System.Diagnostics;

namespace WindowsClientShell.Core.SelfImplemented
{
    public class WCShellIPC32Table
    {
        /// <summary>
        /// Number of slots; any index at or above it is refused.
        /// </summary>
        public int m_MaxCount = 0;
        private int m_UnitSize = 0;
        private WCShellMMF m_MMF = null;

        /// <summary>
        /// 初始化共享内存(32位)
        /// </summary>
        /// <param name="name">共享内存名称</param>
        /// <param name="Count">单位个数</param>
        public WCShellIPC32Table(string name, int Count)
        {
            // The unit size comes from the bytes of a uint, which is 4, so 10 slots need 40 bytes.
            uint val = 0;
            byte[] data = BitConverter.GetBytes(val);
            m_UnitSize = data.Length;

            m_MaxCount = Count;
            m_MMF = new WCShellMMF(name, (int)(Count * m_UnitSize));
        }

        /// <summary>
        /// 通过位置得到值
        /// </summary>
        /// <param name="Index"></param>
        /// <returns></returns>
        public uint GetAt(int Index)
        {
            byte[] data = null;

            if (m_MMF == null)
            {
                Trace.WriteLine(string.Format("[IPC32][get]{0}, no mmf", Index));
                return 0;
            }

            if (Index >= this.m_MaxCount)
            {
                Trace.WriteLine(string.Format("[IPC32][get]{0}, no space", Index));
                return 0;
            }

            try
            {
                // The offset is Index × 4, so index 3 reads bytes 12 to 15, decoded in the
                // machine's byte order.
                data = m_MMF.Read((int)(Index * m_UnitSize), m_UnitSize);
                // A null or failed read returns 0, the same value as a stored 0.
                if (data == null)
                    return 0;

                return BitConverter.ToUInt32(data, 0);
            }
            catch (Exception)
            {
            }

            return 0;
        }

        /// <summary>
        /// 通过位置赋值
        /// </summary>
        /// <param name="Index"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public bool SetAt(int Index, uint val)
        {
            // Every call is traced, including refused ones.
            Trace.WriteLine(string.Format("[IPC32][set]{0}, {1}", Index, val));
            byte[] data = null;

            if (m_MMF == null)
            {
                Trace.WriteLine(string.Format("[IPC32][set]{0}, {1}, no mmf", Index, val));
                return false;
            }

            if (Index >= this.m_MaxCount)
            {
                Trace.WriteLine(string.Format("[IPC32][set]{0}, {1}, no space", Index, val));
                return false;
            }

            try
            {
                data = BitConverter.GetBytes(val);
                if (data == null)
                    return false;

                // Writes the 4 bytes at the slot's offset; an exception from the write yields
                // false.
                m_MMF.Write((int)(Index * m_UnitSize), data);
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
