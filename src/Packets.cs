/*
 * Defines the binary messages exchanged with the game server and the helpers that encode them.
 * Each packet class sets its ID and either a fixed Size or DynamicSize in its constructor. Its
 * static Construct and Deconstruct methods write and read fields at fixed byte offsets, with byte
 * 0 the packet ID in every one shown here. Ints and floats are sent big-endian through the Packet
 * helpers, ids and colors are single bytes, and variable-length packets store their total length
 * in byte 1. CLIENT_PACKETS and SERVER_PACKETS hold one instance of each listed packet class,
 * which gives access to its ID and size data.
 */
using UnityEngine;
using System;
using System.Text;
using System.Net;
namespace GooOnline
{
    public abstract class Packet
    {
        /// <summary>
        /// Server state codes; TIMEOUTCHECK uses 255, the top value of one byte.
        /// </summary>
        public const int SERVER_STATE_HANDSHAKE = 0;
        public const int SERVER_STATE_DONEDATATRANSFER = 1;
        public const int SERVER_STATE_TIMEOUTCHECK = 255;

        /// <summary>
        /// Each group of codes restarts at 0, so a value only has meaning together with the packet
        /// it travels in.
        /// </summary>
        public const int PLAYER_STATE_DISCONNECTED = 0;
        public const int PLAYER_STATE_RESPAWN = 1;

        public const int AI_STATE_NEW = 0;
        public const int AI_STATE_DELETE = 1;

        public const int CLIENT_STATE_READYDATATRANSFER = 0;
        public const int CLIENT_STATE_READYDATATRANSFER2 = 1;
        public const int CLIENT_STATE_READYDATATRANSFER3 = 2;
        public const int CLIENT_STATE_RESPAWN = 3;
        public const int CLIENT_STATE_NEWAI = 4;
        public const int CLIENT_STATE_NOTIMEOUT = 5;

        /// <summary>
        /// ID is the first byte on the wire. Size is the full fixed length in bytes and stays 0
        /// when DynamicSize is true, because the length then travels in byte 1.
        /// </summary>
        public int ID;
        public int Size;
        public bool DynamicSize;

        /// <summary>
        /// Each client packet's position in this array equals its ID, 0 through 9.
        /// </summary>
        public static readonly Packet[] CLIENT_PACKETS = new Packet[]{
                new ClientHandshakePacket(),
                new ClientStatePacket(),
                new ClientBodyStatePacket(),
                new ClientControlStatePacket(),
                new ClientChatMessagePacket(),
                new ClientGooDropPacket(),
                new ClientConsumeGooPacket(),
                new ClientAIStatePacket(),
                new ClientAIConsumePacket(),
                new ClientAIFallPacket()
        };

        /// <summary>
        /// The server classes defined here also sit at the position equal to their ID, 0 through 7.
        /// </summary>
        public static readonly Packet[] SERVER_PACKETS = new Packet[] {
                new ServerStatePacket(),
                new ServerEntranceDataPacket(),
                new ServerUserDataPacket(),
                new ServerUserBodyStatePacket(),
                new ServerControlStatePacket(),
                new ServerPlayerStatePacket(),
                new ServerChatMessagePacket(),
                new ServerGooDropPacket(),
                new ServerConsumeGooPacket(),
                new ServerPlayerMassSyncPacket(),
                new ServerAIStatePacket(),
                new ServerAIFullStatePacket(),
                new ServerAIConsumeGooPacket(),
                new ServerAISyncMassPacket(),
                new ServerNextMapPacket(),
        };

        /// <summary>
        /// HostToNetworkOrder makes the int big-endian on any host, so 1 is sent as 00 00 00 01.
        /// </summary>
        public static byte[] IntToBytes(int i)
        {
            return BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(i));
        }

        /// <summary>
        /// Reads four bytes from the start of b, undoing IntToBytes.
        /// </summary>
        public static int IntFromBytes(byte[] b)
        {
            return System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(b, 0));
        }

        public static int IntFromBytes(byte[] b, int index)
        {
            return System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(b, index));
        }

        /// <summary>
        /// Floats are made big-endian by reversing their bytes on little-endian hosts, the same
        /// order used for ints.
        /// </summary>
        public static byte[] FloatToBytes(float f)
        {
            byte[] buffer = BitConverter.GetBytes(f);
            if (BitConverter.IsLittleEndian)
            {
                System.Array.Reverse(buffer);
            }
            return buffer;
        }

        /// <summary>
        /// The reversal is done inside b itself, so the caller's buffer changes; each Deconstruct
        /// here reads every float field only once.
        /// </summary>
        public static float FloatFromBytes(byte[] b)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(b, 0, 4);
            }
            return BitConverter.ToSingle(b, 0);
        }

        /// <summary>
        /// Same as above at offset index; only bytes index to index + 3 are swapped.
        /// </summary>
        public static float FloatFromBytes(byte[] b, int index)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(b, index, 4);
            }
            return BitConverter.ToSingle(b, index);
        }

        /// <summary>
        /// Sets every element to v, walking from last to first; an empty array is left as it is.
        /// </summary>
        public static void Fill(float[] f, float v)
        {
            int i = f.Length;
            while (i-- > 0)
            {
                f[i] = v;
            }
        }

    }

    public class ClientHandshakePacket : Packet
    {
        // client_handshake_packet[pid](1b),length(1b),cr(1b),cg(1b),cb(1b),ver(4b),uname(?)
        public ClientHandshakePacket()
        {
            ID = 0x00;
            DynamicSize = true;
        }

        /// <summary>
        /// The header takes 9 bytes, so a three-letter ASCII name makes a 12-byte packet with 12 in
        /// byte 1. The length is cast to one byte, so a total above 255 is stored modulo 256.
        /// </summary>
        public static byte[] Construct(string nm, int cr, int cg, int cb, int vs)
        {
            var uname = System.Text.Encoding.UTF8.GetBytes(nm);
            var packet = new byte[3 + 6 + uname.Length];
            packet[0] = 0x00;
            packet[1] = (byte)packet.Length;
            // Each color is cast to a single byte, so only values from 0 to 255 arrive unchanged.
            packet[2] = (byte)cr;
            packet[3] = (byte)cg;
            packet[4] = (byte)cb;
            Array.Copy(Packet.IntToBytes(vs), 0, packet, 5, 4);
            Array.Copy(uname, 0, packet, 9, uname.Length);
            return packet;
        }
        public static void Deconstruct(byte[] b, out string nm, out int cr, out int cg, out int cb, out int vs)
        {
            cr = b[2];
            cg = b[3];
            cb = b[4];
            vs = Packet.IntFromBytes(b, 5);
            // The name length is the stored total minus the 9 header bytes; for the 12-byte
            // example that is 3.
            int c = b[1] - 3 - 6;
            try
            {
                nm = System.Text.Encoding.UTF8.GetString(b, 9, c);
            }
            catch (ArgumentException)
            {
                // Reached when the length runs past the buffer or goes negative; the name then
                // falls back to empty.
                nm = string.Empty;
            }
            // Names are cut to 12 UTF-16 characters after decoding, whatever their byte length.
            if (nm.Length > 12)
            {
                nm = nm.Substring(0, 12);
            }
        }
    }

    public class ClientStatePacket : Packet
    {
        // client_state_packet[pid](1b),state(1b)	
        public ClientStatePacket()
        {
            ID = 0x01;
            Size = 2;
        }

        /// <summary>
        /// The state is cast to one byte; every client state constant fits.
        /// </summary>
        public static byte[] Construct(int ns)
        {
            return new byte[]{
                0x01,
                (byte)ns
            };
        }
        public static void Deconstruct(byte[] b, out int s)
        {
            s = b[1];
        }
    }

    public class ClientBodyStatePacket : Packet
    {
        // client_bodystate_packet[pid](1b),xposition(4b),yposition(4b),zposition(4b),xvelocity(4b),yvelocity(4b),zvelocity(4b)
        public ClientBodyStatePacket()
        {
            ID = 0x02;
            // One ID byte plus six floats makes 25 bytes, with the positions at 1, 5 and 9 and the
            // velocities at 13, 17 and 21.
            Size = 1 + 4 + 4 + 4 + 4 + 4 + 4;
        }

        public static byte[] Construct(float px, float py, float pz, float vx, float vy, float vz)
        {
            var packet = new byte[1 + 4 + 4 + 4 + 4 + 4 + 4];
            packet[0] = 0x02;
            Array.Copy(Packet.FloatToBytes(px), 0, packet, 1, 4);
            Array.Copy(Packet.FloatToBytes(py), 0, packet, 5, 4);
            Array.Copy(Packet.FloatToBytes(pz), 0, packet, 9, 4);
            Array.Copy(Packet.FloatToBytes(vx), 0, packet, 13, 4);
            Array.Copy(Packet.FloatToBytes(vy), 0, packet, 17, 4);
            Array.Copy(Packet.FloatToBytes(vz), 0, packet, 21, 4);
            return packet;
        }

        public static void Deconstruct(byte[] b, out float px, out float py, out float pz, out float vx, out float vy, out float vz)
        {
            px = Packet.FloatFromBytes(b, 1);
            py = Packet.FloatFromBytes(b, 5);
            pz = Packet.FloatFromBytes(b, 9);
            vx = Packet.FloatFromBytes(b, 13);
            vy = Packet.FloatFromBytes(b, 17);
            vz = Packet.FloatFromBytes(b, 21);
        }
    }

    public class ClientControlStatePacket : Packet
    {
        // client_controlstate_packet[pid](1b),keys(1b),mx(4b),my(4b)
        public ClientControlStatePacket()
        {
            ID = 3;
            Size = 2 + 4 + 4;
        }

        /// <summary>
        /// Byte 1 holds 1 for a jump and 0 otherwise, and mx and my start at bytes 2 and 6, for 10
        /// bytes in all.
        /// </summary>
        public static byte[] Construct(float mx, float my, bool jump)
        {
            var array = new byte[10];
            array[0] = 3;
            array[1] = jump ? (byte)1 : (byte)0;
            Array.Copy(Packet.FloatToBytes(mx), 0, array, 2, 4);
            Array.Copy(Packet.FloatToBytes(my), 0, array, 6, 4);
            return array;
        }
        public static void Deconstruct(byte[] b, out float mx, out float my, out bool jump)
        {
            // Only exactly 1 reads as a jump; any other value is false.
            jump = b[1] == 1;
            mx = Packet.FloatFromBytes(b, 2);
            my = Packet.FloatFromBytes(b, 6);
        }
    }

    public class ClientChatMessagePacket : Packet
    {
        // client_chatmessage_packet[pid](1b),length(1b),message(?)
        public ClientChatMessagePacket()
        {
            ID = 4;
            DynamicSize = true;
        }

        public static byte[] Construct(string msg)
        {
            var message = System.Text.Encoding.UTF8.GetBytes(msg);

            // There are two header bytes, so a 5-byte message makes a 7-byte packet with 7 in byte
            // 1.
            var packet = new byte[2 + message.Length];
            packet[0] = 0x04;
            packet[1] = (byte)packet.Length;
            Array.Copy(message, 0, packet, 2, message.Length);
            return packet;
        }

        public static void Deconstruct(byte[] b, out string msg)
        {
            // The message length is the stored total minus 2; a range that GetString rejects gives
            // an empty message.
            int c = b[1] - 2;
            try
            {
                msg = System.Text.Encoding.UTF8.GetString(b, 2, c);
            }
            catch (ArgumentException)
            {
                msg = string.Empty;
            }
            // Messages are cut to 31 characters after decoding.
            if (msg.Length > 31)
            {
                msg = msg.Substring(0, 31);
            }
        }
    }

    public class ClientGooDropPacket : Packet
    {
        // client_goodrop_packet[pid](1b),px(4b),py(4b),pz(4b),mass(4b),self(1b)
        public ClientGooDropPacket()
        {
            ID = 5;
            // 18 bytes: the position and mass floats at 1, 5, 9 and 13, and the self flag last at
            // 17, even though Construct takes it first.
            Size = 1 + 1 + 4 + 4 + 4 + 4;
        }

        public static byte[] Construct(bool self, float px, float py, float pz, float mass)
        {
            var packet = new byte[1 + 1 + 4 + 4 + 4 + 4];
            packet[0] = 0x05;
            Array.Copy(Packet.FloatToBytes(px), 0, packet, 1, 4);
            Array.Copy(Packet.FloatToBytes(py), 0, packet, 5, 4);
            Array.Copy(Packet.FloatToBytes(pz), 0, packet, 9, 4);
            Array.Copy(Packet.FloatToBytes(mass), 0, packet, 13, 4);
            packet[17] = self ? (byte)1 : (byte)0;
            return packet;
        }

        public static void Deconstruct(byte[] b, out bool self, out float px, out float py, out float pz, out float mass)
        {
            px = Packet.FloatFromBytes(b, 1);
            py = Packet.FloatFromBytes(b, 5);
            pz = Packet.FloatFromBytes(b, 9);
            mass = Packet.FloatFromBytes(b, 13);
            // Only a stored 1 counts as true.
            self = b[17] == 1;
        }
    }

    public class ClientConsumeGooPacket : Packet
    {
        // client_gooconsume_packet[pid](1b),type(1b),id(1b)
        public ClientConsumeGooPacket()
        {
            ID = 6;
            Size = 1 + 1 + 1;
        }

        /// <summary>
        /// Byte 1 tells what was eaten: 0 a player, 1 a goo drop, 2 an AI, with its one-byte id in
        /// byte 2. pid wins over gid and gid over aid, so unused ids must be -1; with pid and gid
        /// both -1 the AI type is written.
        /// </summary>
        public static byte[] Construct(int gid, int pid, int aid)
        {
            var packet = new byte[1 + 1 + 1];
            packet[0] = 0x06;
            if (pid != -1)
            {
                packet[1] = 0x00;
                packet[2] = (byte)pid;
            }
            else if (gid != -1)
            {
                packet[1] = 0x01;
                packet[2] = (byte)gid;
            }
            else
            {
                packet[1] = 0x02;
                packet[2] = (byte)aid;
            }
            return packet;
        }

        public static void Deconstruct(byte[] b, out int gid, out int pid, out int aid)
        {
            gid = -1;
            pid = -1;
            aid = -1;
            // Exactly one output is set and the others stay -1; any type byte other than 0 or 1 is
            // read as an AI id.
            if (b[1] == 0x00)
            {
                pid = b[2];
            }
            else if (b[1] == 0x01)
            {
                gid = b[2];
            }
            else
            {
                aid = b[2];
            }
        }
    }

    public class ClientAIStatePacket : Packet
    {
        // client_ai_state_packt[pid](1b),aid(1b),px(4b),py(4b),pz(4b),ny(4b),ax(4b),ay(4b),az(4b),sx(4b),sy(4b),sz(4b)
        public ClientAIStatePacket()
        {
            ID = 7;
            // 2 + 10 floats * 4 = 42 bytes.
            Size = 1 + 1 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4;
        }

        public static byte[] Construct(int aid, float px, float py, float pz, float ax, float ay, float az, float sx, float sy, float sz, float ny)
        {
            var packet = new byte[1 + 1 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4];
            packet[0] = 0x07;
            packet[1] = (byte)aid;
            Array.Copy(Packet.FloatToBytes(px), 0, packet, 2, 4);
            Array.Copy(Packet.FloatToBytes(py), 0, packet, 6, 4);
            Array.Copy(Packet.FloatToBytes(pz), 0, packet, 10, 4);
            // ny is the last parameter but is written right after the position, at 14; the a
            // vector follows at 18 to 29 and the s vector at 30 to 41.
            Array.Copy(Packet.FloatToBytes(ny), 0, packet, 14, 4);
            Array.Copy(Packet.FloatToBytes(ax), 0, packet, 18, 4);
            Array.Copy(Packet.FloatToBytes(ay), 0, packet, 22, 4);
            Array.Copy(Packet.FloatToBytes(az), 0, packet, 26, 4);
            Array.Copy(Packet.FloatToBytes(sx), 0, packet, 30, 4);
            Array.Copy(Packet.FloatToBytes(sy), 0, packet, 34, 4);
            Array.Copy(Packet.FloatToBytes(sz), 0, packet, 38, 4);
            return packet;
        }

        public static void Deconstruct(byte[] b, out int aid, out float px, out float py, out float pz, out float ax, out float ay, out float az, out float sx, out float sy, out float sz, out float ny)
        {
            // The offsets mirror Construct; the AI id is one byte, 0 to 255.
            aid = b[1];
            px = Packet.FloatFromBytes(b, 2);
            py = Packet.FloatFromBytes(b, 6);
            pz = Packet.FloatFromBytes(b, 10);
            ny = Packet.FloatFromBytes(b, 14);
            ax = Packet.FloatFromBytes(b, 18);
            ay = Packet.FloatFromBytes(b, 22);
            az = Packet.FloatFromBytes(b, 26);
            sx = Packet.FloatFromBytes(b, 30);
            sy = Packet.FloatFromBytes(b, 34);
            sz = Packet.FloatFromBytes(b, 38);
        }
    }

    public class ClientAIConsumePacket : Packet
    {
        // client_ai_consume_packt[pid](1b), type(1b), id(1b), aipid(1b)
        public ClientAIConsumePacket()
        {
            ID = 8;
            Size = 3 + 1;
        }

        /// <summary>
        /// Same type and id scheme as ClientConsumeGooPacket, plus byte 3 for said, the AI that did
        /// the eating. Example: AI 4 eating goo drop 9 gives 08 01 09 04.
        /// </summary>
        public static byte[] Construct(int said, int gid, int pid, int aid)
        {
            var packet = new byte[3 + 1];
            packet[0] = 0x08;
            if (pid != -1)
            {
                packet[1] = 0x00;
                packet[2] = (byte)pid;
            }
            else if (gid != -1)
            {
                packet[1] = 0x01;
                packet[2] = (byte)gid;
            }
            else
            {
                packet[1] = 0x02;
                packet[2] = (byte)aid;
            }
            packet[3] = (byte)said;
            return packet;
        }

        public static void Deconstruct(byte[] b, out int said, out int gid, out int pid, out int aid)
        {
            gid = -1;
            pid = -1;
            aid = -1;
            if (b[1] == 0x00)
            {
                pid = b[2];
            }
            else if (b[1] == 0x01)
            {
                gid = b[2];
            }
            else
            {
                aid = b[2];
            }
            // said is read from byte 3 whatever the type byte says.
            said = b[3];
        }
    }

    public class ClientAIFallPacket : Packet
    {
        // client_ai_fall_packet[pid](1b),id(1b),mass(4b)
        public ClientAIFallPacket()
        {
            ID = 9;
            Size = 1 + 1 + 4;
        }

        /// <summary>
        /// Six bytes: the ID, the AI id, then the lost mass as a big-endian float at 2.
        /// </summary>
        public static byte[] Construct(int aid, float mass)
        {
            var packet = new byte[1 + 1 + 4];
            packet[0] = 0x09;
            packet[1] = (byte)aid;
            Array.Copy(Packet.FloatToBytes(mass), 0, packet, 2, 4);
            return packet;
        }

        public static void Deconstruct(byte[] pdata, out int aid, out float mass)
        {
            aid = pdata[1];
            mass = Packet.FloatFromBytes(pdata, 2);
        }
    }



    
    public class ServerStatePacket : Packet
    {
        // server_state_packet[pid](1b),state(1b)	
        public ServerStatePacket()
        {
            // Server IDs restart at 0, so the same first byte means a different packet in each
            // direction.
            ID = 0x00;
            Size = 2;
        }

        public static byte[] Construct(int ns)
        {
            return new byte[]{
                0x00,
                (byte)ns
            };
        }
        public static void Deconstruct(byte[] b, out int s)
        {
            s = b[1];
        }
    }

    public class ServerEntranceDataPacket : Packet
    {
        // server_entrance_data_packet[pid](1b),map_id(1b),player_id(1b)
        public ServerEntranceDataPacket()
        {
            ID = 0x01;
            Size = 3;
        }

        /// <summary>
        /// The map id and player id are each cast to one byte.
        /// </summary>
        public static byte[] Construct(int mid, int mpid)
        {
            return new byte[]{
                0x01,
                (byte)mid,
                (byte)mpid
            };
        }

        public static void Deconstruct(byte[] b, out int mapId, out int myPlayerId)
        {
            mapId = b[1];
            myPlayerId = b[2];
        }
    }

    public class ServerUserDataPacket : Packet
    {
        // server_userdata_packet[pid](1b),llength(1b),cr(1b),cg(1b),cb(1b),pid(1b),mass(4b),uname(?)
        public ServerUserDataPacket()
        {
            ID = 0x02;
            DynamicSize = true;
        }


        public static byte[] Construct(int id, string nm, int cr, int cg, int cb, float mass)
        {
            var uname = System.Text.Encoding.UTF8.GetBytes(nm);
            // The header is 10 bytes: ID, length, three colors, the player id at 5 and the mass
            // float at 6 to 9, then the name from 10.
            var packet = new byte[7 + 3 + uname.Length];
            packet[0] = 0x02;
            packet[1] = (byte)packet.Length;
            packet[2] = (byte)cr;
            packet[3] = (byte)cg;
            packet[4] = (byte)cb;
            packet[5] = (byte)id;
            Array.Copy(Packet.FloatToBytes(mass), 0, packet, 6, 4);
            Array.Copy(uname, 0, packet, 10, uname.Length);
            return packet;
        }

        public static void Deconstruct(byte[] b, out int id, out string nm, out int cr, out int cg, out int cb, out float mass)
        {
            cr = b[2];
            cg = b[3];
            cb = b[4];
            id = b[5];
            mass = Packet.FloatFromBytes(b, 6);
            // The name length is the stored total minus the 10 header bytes, so a 14-byte packet
            // holds a 4-byte name.
            int c = b[1] - 3 - 7;
            nm = System.Text.Encoding.UTF8.GetString(b, 10, c);
        }
    }

    public class ServerUserBodyStatePacket : Packet
    {
        // server_userbodystate_packet[pid](1b),xposition(4b),yposition(4b),zposition(4b),xvelocity(4b),yvelocity(4b),zvelocity(4b), (pid(1b))
        public ServerUserBodyStatePacket()
        {
            ID = 0x03;
            // Same 25-byte layout as ClientBodyStatePacket with the player id added at 25, 26
            // bytes in all.
            Size = 1 + 4 + 4 + 4 + 4 + 4 + 4 + 1;
        }

        public static byte[] Construct(int pid, float px, float py, float pz, float vx, float vy, float vz)
        {
            var packet = new byte[1 + 4 + 4 + 4 + 4 + 4 + 4 + 1];
            packet[0] = 0x03;
            Array.Copy(Packet.FloatToBytes(px), 0, packet, 1, 4);
            Array.Copy(Packet.FloatToBytes(py), 0, packet, 5, 4);
            Array.Copy(Packet.FloatToBytes(pz), 0, packet, 9, 4);
            Array.Copy(Packet.FloatToBytes(vx), 0, packet, 13, 4);
            Array.Copy(Packet.FloatToBytes(vy), 0, packet, 17, 4);
            Array.Copy(Packet.FloatToBytes(vz), 0, packet, 21, 4);
            packet[25] = (byte)pid;
            return packet;
        }

        public static void Deconstruct(byte[] b, out int pid, out float px, out float py, out float pz, out float vx, out float vy, out float vz)
        {
            px = Packet.FloatFromBytes(b, 1);
            py = Packet.FloatFromBytes(b, 5);
            pz = Packet.FloatFromBytes(b, 9);
            vx = Packet.FloatFromBytes(b, 13);
            vy = Packet.FloatFromBytes(b, 17);
            vz = Packet.FloatFromBytes(b, 21);
            pid = b[25];
        }
    }

    public class ServerControlStatePacket : Packet
    {
        // server_controlstate_packet[pid](1b),keys(1b),mx(4b),my(4b),playerid(1b)
        public ServerControlStatePacket()
        {
            ID = 4;
            // The client control layout with the player id added at byte 10, 11 bytes in all.
            Size = 2 + 4 + 4 + 1;
        }

        public static byte[] Construct(int pid, float mx, float my, bool jump)
        {
            var array = new byte[11];
            array[0] = 4;
            array[1] = jump ? (byte)1 : (byte)0;
            Array.Copy(Packet.FloatToBytes(mx), 0, array, 2, 4);
            Array.Copy(Packet.FloatToBytes(my), 0, array, 6, 4);
            array[10] = (byte)pid;
            return array;
        }
        public static void Deconstruct(byte[] b, out int pid, out float mx, out float my, out bool jump)
        {
            // As on the client side, only a stored 1 reads as a jump.
            jump = b[1] == 1;
            mx = Packet.FloatFromBytes(b, 2);
            my = Packet.FloatFromBytes(b, 6);
            pid = b[10];
        }
    }

    public class ServerPlayerStatePacket : Packet
    {
        // server_playerstate_packet[pid](1b),playerid(1b),state(1b)
        public ServerPlayerStatePacket()
        {
            ID = 5;
            // Three bytes: the ID, a one-byte player id and a one-byte state.
            Size = 3;
        }

        public static byte[] Construct(int pid, int state)
        {
            return new byte[]{
                0x05,
                (byte)pid,
                (byte)state
            };
        }
        public static void Deconstruct(byte[] b, out int pid, out int state)
        {
            pid = b[1];
            state = b[2];
        }
    }

    public class ServerChatMessagePacket : Packet
    {
        // server_chatmessage_packet[pid](1b),length(1b),pid(1b),message(?)
        public ServerChatMessagePacket()
        {
            ID = 6;
            DynamicSize = true;
        }

        public static byte[] Construct(int pid, string msg)
        {
            var message = System.Text.Encoding.UTF8.GetBytes(msg);
            // Three header bytes, with the player id at 2 and the message from 3.
            var packet = new byte[3 + message.Length];
            packet[0] = 0x06;
            packet[1] = (byte)packet.Length;
            packet[2] = (byte)pid;
            Array.Copy(message, 0, packet, 3, message.Length);
            return packet;
        }

        public static void Deconstruct(byte[] b, out int pid, out string msg)
        {
            pid = b[2];
            // The message length is the stored total minus the 3 header bytes.
            int c = b[1] - 3;
            msg = System.Text.Encoding.UTF8.GetString(b, 3, c);
        }
    }

    public class ServerGooDropPacket : Packet
    {
        // server_goodrop_packet[pid](1b),px(4b),py(4b),pz(4b),mass(4b),self(1b),pid(1b),gooid(1b)
        public ServerGooDropPacket()
        {
            ID = 7;
            // 20 bytes: the client goo drop layout of 18, then the player id at 18 and the goo id
            // at 19.
            Size = 1 + 1 + 4 + 4 + 4 + 4 + 1 + 1;
        }


        /// <summary>
        /// The parameter order differs from the byte order: self goes to 17 after the floats, pid
        /// to 18 and gid to 19.
        /// </summary>
        public static byte[] Construct(int pid, bool self, int gid, float px, float py, float pz, float mass)
        {
            var packet = new byte[1 + 1 + 4 + 4 + 4 + 4 + 1 + 1];
            packet[0] = 0x07;
            Array.Copy(Packet.FloatToBytes(px), 0, packet, 1, 4);
            Array.Copy(Packet.FloatToBytes(py), 0, packet, 5, 4);
            Array.Copy(Packet.FloatToBytes(pz), 0, packet, 9, 4);
            Array.Copy(Packet.FloatToBytes(mass), 0, packet, 13, 4);
            packet[17] = self ? (byte)1 : (byte)0;
            packet[18] = (byte)pid;
            packet[19] = (byte)gid;
            return packet;
        }

        public static void Deconstruct(byte[] b, out int pid, out bool self, out int gid, out float px, out float py, out float pz, out float mass)
        {
            px = Packet.FloatFromBytes(b, 1);
            py = Packet.FloatFromBytes(b, 5);
            pz = Packet.FloatFromBytes(b, 9);
            mass = Packet.FloatFromBytes(b, 13);
            // Only a stored 1 counts as self.
            self = b[17] == 1;
            pid = b[18];
            gid = b[19];
        }
    }
}
