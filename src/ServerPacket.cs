/*
 * Fixed-size byte layouts for server-to-client messages. Byte 0 is the ID that each constructor
 * also stores, and Size is the full length. Construct and Deconstruct pack and unpack the same
 * offsets. Ids are cast to a single byte, so values above 255 are truncated. Floats take four
 * bytes each through Packet.FloatToBytes and FloatFromBytes.
 */
using UnityEngine;

namespace GooOnline
{
	public class ServerConsumeGooPacket : Packet
	{
		public ServerConsumeGooPacket() {
			ID = 8;
			Size = 4;
		}
		
		/// <summary>
		/// Byte 1 gives the kind of target eaten: 0 for a player, 1 for a drop, 2 for an AI. Byte 2
		/// holds that id, and a player id wins over a drop id, which wins over an AI id. Byte 3
		/// holds spid. Example: Construct(3, -1, 7, -1) gives {8, 0, 7, 3}.
		/// </summary>
		public static byte[] Construct(int spid, int gid, int pid, int aid)
		{
			byte[] buffer = new byte[4];
			buffer[0] = 8;
			
			if (pid != -1) {
				buffer[1] = 0;
				buffer[2] = (byte)pid;
			} else if (gid != -1) {
				buffer[1] = 1;
				buffer[2] = (byte)gid;
			} else {
				buffer[1] = 2;
				buffer[2] = (byte)aid;
			}
			
			buffer[3] = (byte)spid;
			
			return buffer;
		}
		
		/// <summary>
		/// Any kind byte other than 0 or 1 is read as an AI. Ids for the other kinds stay -1.
		/// </summary>
		public static void Deconstruct(byte[] b, out int spid, out int gid, out int pid, out int aid)
		{
			gid = -1;
			pid = -1;
			aid = -1;
			
			if (b[1] == 0) {
				pid = b[2];
			} else if (b[1] == 1) {
				gid = b[2];
			} else {
				aid = b[2];
			}
			
			spid = b[3];
		}
	}
	
	public class ServerPlayerMassSyncPacket : Packet
	{
		public ServerPlayerMassSyncPacket() {
			ID = 9;
			Size = 5;
		}
		
		/// <summary>
		/// Mass occupies bytes 1 to 4.
		/// </summary>
		public static byte[] Construct(float mass)
		{
			byte[] buffer = new byte[5];
			buffer[0] = 9;
			System.Array.Copy(Packet.FloatToBytes(mass), 0, buffer, 1, 4);
			return buffer;
		}
		
		public static void Deconstruct(byte[] b, out float mass)
		{
			mass = Packet.FloatFromBytes(b, 1);
		}
	}
	
	public class ServerAIStatePacket : Packet
	{
		public ServerAIStatePacket() {
			ID = 10;
			Size = 4;
		}
		
		/// <summary>
		/// Three single-byte fields follow the ID, so each must fit in 0 to 255.
		/// </summary>
		public static byte[] Construct(int aid, int astate, int param)
		{
			return new byte[] { 10,
								(byte)aid,
								(byte)astate,
								(byte)param };
		}
		
		public static void Deconstruct(byte[] b, out int aid, out int astate, out int param)
		{
			aid = b[1];
			astate = b[2];
			param = b[3];
		}
	}
	
	public class ServerAIFullStatePacket : Packet
	{
		public ServerAIFullStatePacket() {
			ID = 11;
			Size = 26;
		}
		
		/// <summary>
		/// The six floats fill bytes 1 to 24, position before the m values, and the AI id comes
		/// last at byte 25.
		/// </summary>
		public static byte[] Construct(int aid, float px, float py, float pz, float mx, float my, float mz)
		{
			byte[] buffer = new byte[26];
			buffer[0] = 11;
			
			System.Array.Copy(Packet.FloatToBytes(px), 0, buffer, 1, 4);
			System.Array.Copy(Packet.FloatToBytes(py), 0, buffer, 5, 4);
			System.Array.Copy(Packet.FloatToBytes(pz), 0, buffer, 9, 4);
			System.Array.Copy(Packet.FloatToBytes(mx), 0, buffer, 13, 4);
			System.Array.Copy(Packet.FloatToBytes(my), 0, buffer, 17, 4);
			System.Array.Copy(Packet.FloatToBytes(mz), 0, buffer, 21, 4);
			buffer[25] = (byte)aid;
			return buffer;
		}
		
		public static void Deconstruct(byte[] b, out int aid, out float px, out float py, out float pz, out float mx, out float my, out float mz)
		{
			px = Packet.FloatFromBytes(b, 1);
			py = Packet.FloatFromBytes(b, 5);
			pz = Packet.FloatFromBytes(b, 9);
			mx = Packet.FloatFromBytes(b, 13);
			my = Packet.FloatFromBytes(b, 17);
			mz = Packet.FloatFromBytes(b, 21);
			aid = b[25];
		}
	}
	
	public class ServerAIConsumeGooPacket : Packet
	{
		public ServerAIConsumeGooPacket() {
			ID = 12;
			Size = 4;
		}
		
		/// <summary>
		/// Same layout and kind precedence as ID 8, sent under ID 12.
		/// </summary>
		public static byte[] Construct(int spid, int gid, int pid, int aid)
		{
			byte[] buffer = new byte[4];
			buffer[0] = 12;
			
			if (pid != -1) {
				buffer[1] = 0;
				buffer[2] = (byte)pid;
			} else if (gid != -1) {
				buffer[1] = 1;
				buffer[2] = (byte)gid;
			} else {
				buffer[1] = 2;
				buffer[2] = (byte)aid;
			}
			
			buffer[3] = (byte)spid;
			
			return buffer;
		}
		
		public static void Deconstruct(byte[] b, out int spid, out int gid, out int pid, out int aid)
		{
			gid = -1;
			pid = -1;
			aid = -1;
			
			if (b[1] == 0) {
				pid = b[2];
			} else if (b[1] == 1) {
				gid = b[2];
			} else {
				aid = b[2];
			}
			
			spid = b[3];
		}
	}
	
	public class ServerAISyncMassPacket : Packet
	{
		public ServerAISyncMassPacket() {
			ID = 13;
			Size = 6;
		}
		
		/// <summary>
		/// The AI id sits at byte 1, before the mass at bytes 2 to 5.
		/// </summary>
		public static byte[] Construct(int aid, float mass)
		{
			byte[] buffer = new byte[6];
			buffer[0] = 13;
			buffer[1] = (byte)aid;
			System.Array.Copy(Packet.FloatToBytes(mass), 0, buffer, 2, 4);
			return buffer;
		}
		
		public static void Deconstruct(byte[] pdata, out int aid, out float mass)
		{
			aid = pdata[1];
			mass = Packet.FloatFromBytes(pdata, 2);
		}
	}
	
	public class ServerNextMapPacket : Packet
	{
		public ServerNextMapPacket() {
			ID = 14;
			Size = 2;
		}
		
		/// <summary>
		/// The map id is one byte.
		/// </summary>
		public static byte[] Construct(int mid)
		{
			return new byte[] { 14,
								(byte)mid };
		}
		
		public static void Deconstruct(byte[] pdata, out int mid)
		{
			mid = pdata[1];
		}
	}
}
