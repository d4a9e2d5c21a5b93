/*
 * The start: loads a scene file, lets the plug-in run for a second and prints the native labels and
 * everything drawn; then one remote player leaves, then the session ends, printing after each.
 */
using System;
using Mirror;
using UnityEngine;

namespace AvatarNameplates.Example
{
    public static class Program
    {
        public static int Main(string[] arguments)
        {
            if (arguments.Length < 1)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <scene.json> [config folder]");
                return 1;
            }

            var scene = Scene.Load(arguments[0], arguments.Length > 1 ? arguments[1] : null);
            scene.Run(1F);
            Print("After one second", scene);
            var leaving = scene.RemotePlayers[0];
            leaving.Body.SetActive(false);
            scene.Run(1F);
            Print(Quote(leaving.Name) + " left", scene);
            NetworkClient.isConnected = false;
            scene.Run(1F);
            Print("Session ended", scene);
            return 0;
        }

        private static void Print(string title, Scene scene)
        {
            Console.WriteLine();
            Console.WriteLine(title + " (t = " + Time.unscaledTime.ToString("0.0") + " s)");
            foreach (var player in scene.RemotePlayers)
            {
                Console.WriteLine("  native label " + Quote(player.Name) + ": " + (player.Label.enabled ? "on" : "off"));
            }
            Console.WriteLine("  drawn: " + GUI.Drawn.Count);
            foreach (var record in GUI.Drawn)
            {
                var rect = record.Rect;
                var place = string.Format("({0:0.#}, {1:0.#}, {2:0.#}x{3:0.#})", rect.x, rect.y, rect.width, rect.height);
                if (record.Texture != null)
                {
                    var texture = (Texture2D)record.Texture;
                    var data = texture.GetRawTextureData();
                    var centre = (texture.height / 2 * texture.width + texture.width / 2) * 4;
                    Console.WriteLine("    texture " + place + " " + texture.width + "x" + texture.height +
                        " centre #" + BitConverter.ToString(data, centre, 4).Replace("-", string.Empty));
                }
                else
                {
                    Console.WriteLine("    label   " + place + " " + (record.TextColor.r > 0.5F ? "white " : "black ") +
                        Quote(record.Text));
                }
            }
        }

        private static string Quote(string text)
        {
            return "\"" + text.Replace("\t", "\\t") + "\"";
        }
    }
}
