namespace GooOnline {
	/// <summary>
	/// Client states that scripts send in a ClientStatePacket, with the values the server reads.
	/// </summary>
	public enum ClientState {
		S_RESPAWN = Packet.CLIENT_STATE_RESPAWN,
		S_AI_SPAWN = Packet.CLIENT_STATE_NEWAI
	}
}
