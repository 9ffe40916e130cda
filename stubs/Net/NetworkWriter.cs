// Stand-in for UnityEngine.Networking's NetworkWriter/NetworkReader (UNet can't be had here): real bytes,
// little-endian, strings as a ushort length plus UTF-8, ids as packed (7 bits a byte) integers.
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(ms); }

        public void Write(bool v) => w.Write(v);
        public void Write(byte v) => w.Write(v);
        public void Write(sbyte v) => w.Write(v);
        public void Write(short v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(string v)
        {
            var b = Encoding.UTF8.GetBytes(v ?? "");
            w.Write((ushort)b.Length);
            w.Write(b);
        }
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        /// <summary>
        /// Low 7 bits go first, with the high bit set on every byte but the last, so id 300 becomes
        /// 0xAC 0x02. UNet's own packed format differs, so only this stub's reader can read it
        /// back.
        /// </summary>
        public void Write(NetworkInstanceId v)
        {
            uint x = v.Value;
            while (x >= 0x80) { w.Write((byte)(x | 0x80)); x >>= 7; }
            w.Write((byte)x);
        }

        public byte[] ToArray() { w.Flush(); return ms.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }

        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public sbyte ReadSByte() => r.ReadSByte();
        public short ReadInt16() => r.ReadInt16();
        public int ReadInt32() => r.ReadInt32();
        public float ReadSingle() => r.ReadSingle();
        public string ReadString() => Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId()
        {
            uint x = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = r.ReadByte();
                x |= (uint)(b & 0x7F) << shift;
                if (b < 0x80) return new NetworkInstanceId(x);
            }
        }
    }
}
