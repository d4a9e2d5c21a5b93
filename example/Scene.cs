/*
 * Does the host's part for the plug-in: reads a scene file, sets the screen, the session, the Steam
 * users, avatars and lobby, the camera, walls and players with the stand-ins, then creates the
 * plug-in the way BepInEx does and steps frames.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;

namespace AvatarNameplates.Example
{
    public sealed class SceneFile
    {
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public bool Hosting { get; set; }
        public ulong Lobby { get; set; }
        public ulong Owner { get; set; }
        public float[] Camera { get; set; }
        public float FieldOfView { get; set; }
        public List<WallFile> Walls { get; set; }
        public List<AvatarFile> Avatars { get; set; }
        public PlayerFile Local { get; set; }
        public List<PlayerFile> Players { get; set; }
    }

    public sealed class WallFile
    {
        public float[] Position { get; set; }
        public float[] Size { get; set; }
    }

    public sealed class AvatarFile
    {
        public ulong SteamId { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public sealed class PlayerFile
    {
        public string Name { get; set; }
        public ulong SteamId { get; set; }
        public float[] Position { get; set; }
        public bool HostPlayer { get; set; }
        public bool LobbyMember { get; set; }
        public int? Connection { get; set; }
    }

    /// <summary>A player of the scene: its body, synced data and the native label of its tag.</summary>
    public sealed class ScenePlayer
    {
        public string Name;
        public GameObject Body;
        public PlayerName Player;
        public TMP_Text Label;
    }

    public sealed class Scene
    {
        private static readonly JsonSerializerOptions Options =
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        public readonly List<ScenePlayer> RemotePlayers = new List<ScenePlayer>();
        public readonly List<BoxCollider> Walls = new List<BoxCollider>();
        public ScenePlayer LocalPlayer;
        public Plugin Plugin;

        /// <summary>
        /// Clears the previous scene, builds this one and adds the plug-in; its config file is read
        /// from configFolder, or from BepInEx's default folder when that is null.
        /// </summary>
        public static Scene Load(string scenePath, string configFolder)
        {
            var file = JsonSerializer.Deserialize<SceneFile>(File.ReadAllText(scenePath), Options);
            PlayerLoop.Reset();
            SteamData.Reset();
            MetaFizzySteamworks.Connections.Clear();
            Paths.ConfigPath = configFolder ?? Path.Combine("BepInEx", "config");
            Screen.width = file.ScreenWidth;
            Screen.height = file.ScreenHeight;
            NetworkClient.active = true;
            NetworkClient.isConnected = true;
            NetworkServer.activeHost = file.Hosting;
            NetworkServer.localConnection = file.Hosting ? new NetworkConnectionToClient(0) : null;

            var scene = new Scene();
            new GameObject("SteamManager").AddComponent<SteamManager>();
            new GameObject("Lobby").AddComponent<SteamJoinFriendsThroughOverlay>().LobbyId = file.Lobby;
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.transform.position = Vector(file.Camera);
            camera.fieldOfView = file.FieldOfView;
            foreach (var wallFile in file.Walls ?? new List<WallFile>())
            {
                var wall = new GameObject("Wall").AddComponent<BoxCollider>();
                wall.transform.position = Vector(wallFile.Position);
                wall.size = Vector(wallFile.Size);
                scene.Walls.Add(wall);
            }
            foreach (var avatar in file.Avatars)
            {
                SteamData.SetAvatar(avatar.SteamId, avatar.Width, avatar.Height,
                    AvatarPixels(avatar.SteamId, avatar.Width, avatar.Height));
            }

            scene.LocalPlayer = AddPlayer(file.Local, true);
            PlayerName.LocalPlayerInstance = scene.LocalPlayer.Player;
            foreach (var player in file.Players)
            {
                scene.RemotePlayers.Add(AddPlayer(player, false));
            }
            var members = new[] { file.Local }.Concat(file.Players)
                .Where(player => player.LobbyMember).Select(player => player.SteamId);
            SteamData.SetLobby(file.Lobby, file.Owner, members);

            scene.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            return scene;
        }

        /// <summary>Steps frames at 30 per second for the given time.</summary>
        public void Run(float seconds)
        {
            for (var frame = 0; frame < seconds * 30F; frame++)
            {
                PlayerLoop.RunFrame(1F / 30F);
            }
        }

        /// <summary>A picture whose red grows to the right, green upwards and blue with the id.</summary>
        public static byte[] AvatarPixels(ulong steamId, int width, int height)
        {
            var rgba = new byte[width * height * 4];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var offset = (y * width + x) * 4;
                    rgba[offset] = (byte)(x * 256 / width);
                    rgba[offset + 1] = (byte)(y * 256 / height);
                    rgba[offset + 2] = (byte)(steamId * 40);
                    rgba[offset + 3] = 255;
                }
            }
            return rgba;
        }

        /// <summary>
        /// A body with a collider and the synced player data, and a child name tag two metres up
        /// with its text label. When hosting, the connection maps to the Steam id in the transport.
        /// </summary>
        private static ScenePlayer AddPlayer(PlayerFile file, bool local)
        {
            var body = new GameObject(file.Name);
            body.transform.position = Vector(file.Position);
            var collider = body.AddComponent<BoxCollider>();
            collider.center = new Vector3(0F, 0.9F, 0F);
            collider.size = new Vector3(0.6F, 1.8F, 0.6F);
            var player = body.AddComponent<PlayerName>();
            player.isLocalPlayer = local;
            player.playerName = file.Name;
            player.steamId = file.SteamId;
            player.isHostPlayer = file.HostPlayer;
            if (NetworkServer.activeHost && file.Connection.HasValue)
            {
                var connection = file.Connection.Value;
                player.connectionToClient = connection == 0 ?
                    NetworkServer.localConnection : new NetworkConnectionToClient(connection);
                MetaFizzySteamworks.Connections[connection] = file.SteamId;
            }

            var tag = new GameObject("NameTag");
            tag.transform.parent = body.transform;
            tag.transform.position = body.transform.position + Vector3.up * 2F;
            var label = tag.AddComponent<TMP_Text>();
            tag.AddComponent<PlayerNameText>().IsPlayer = true;
            return new ScenePlayer { Name = file.Name, Body = body, Player = player, Label = label };
        }

        private static Vector3 Vector(float[] values)
        {
            return new Vector3(values[0], values[1], values[2]);
        }
    }
}
