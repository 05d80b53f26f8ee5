// Stand-in for the game's players: the local player agent and the team chat, which prints its lines.
using System;

namespace Player
{
    public class PlayerAgent
    {
        public string PlayerName;
    }

    public static class PlayerManager
    {
        // Set by the session when this client's player enters the level.
        public static PlayerAgent LocalPlayerAgent;

        public static bool HasLocalPlayerAgent() => LocalPlayerAgent != null;

        public static PlayerAgent GetLocalPlayerAgent() => LocalPlayerAgent;
    }

    public static class PlayerChatManager
    {
        // A null receiver sends the line to the whole team.
        public static void WantToSentTextMessage(PlayerAgent from, string message, PlayerAgent to)
        {
            Console.WriteLine("[Chat] " + from.PlayerName + ": " + message);
        }
    }
}
