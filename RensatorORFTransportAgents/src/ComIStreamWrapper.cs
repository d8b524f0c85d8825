/*
 * Adapts a .NET Stream to the COM IStream interface. Read, Write, Seek, Stat, SetSize and Commit
 * pass through to the wrapped stream. Where the caller supplies a non-null output pointer, the
 * byte count or new position is written back through it. The caller keeps ownership of the stream;
 * the wrapper never closes it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Exposes a stream as a COM IStream, so that the ORF Service reads the email from the read stream
    /// and writes the rewritten email into the write stream.
    /// </summary>
    internal sealed class ComIStreamWrapper : IStream
    {
        /// <summary>
        /// The STATSTG type value that marks the object as a stream.
        /// </summary>
        private const int STGTY_STREAM = 2;

        private Stream stream;

        public ComIStreamWrapper(Stream stream)
        {
            this.stream = stream;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // The read can return fewer than cb bytes; at the end of the stream the count written
            // back is 0.
            int readLength = stream.Read(pv, 0, cb);

            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, readLength);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            stream.Write(pv, 0, cb);

            if (pcbWritten != IntPtr.Zero)
            {
                // Reports cb, since Stream.Write either writes every byte or throws.
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // STREAM_SEEK_SET, STREAM_SEEK_CUR and STREAM_SEEK_END have the values of SeekOrigin.
            long position = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);

            // The new absolute position from the stream is written back; for example, seeking 0
            // from the end reports the stream's length.
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = STGTY_STREAM;
            // Only the type and size are filled in; name and times keep their defaults, so
            // grfStatFlag has no effect.
            pstatstg.cbSize = stream.Length;
        }

        public void SetSize(long libNewSize)
        {
            stream.SetLength(libNewSize);
        }

        public void Commit(int grfCommitFlags)
        {
            stream.Flush();
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotImplementedException();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotImplementedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotImplementedException();
        }

        public void Revert()
        {
            throw new NotImplementedException();
        }
    }
}
