// Stand-in of ScriptHookVDotNet's World, GameplayCamera and Model. There are no game files: every
// non-zero model hash counts as a valid ped model, loaded once it is requested.
using System.Drawing;
using System.Text;
using GTA.Math;

namespace GTA
{
    public static class World
    {
        public static Camera RenderingCamera
        {
            get => Host.RenderingCamera;
            set => Host.RenderingCamera = value;
        }

        public static Ped CreatePed(Model model, Vector3 position, float heading)
        {
            // No request is made here, so a model that was not requested beforehand gives null,
            // unlike ScriptHookVDotNet, which requests the model itself and waits for it.
            if (!model.IsLoaded)
            {
                return null;
            }
            return new Ped(model, position) { Heading = heading };
        }

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            if (!model.IsLoaded)
            {
                return null;
            }
            // The dynamic and placeOnGround arguments are ignored: the prop stays exactly at the
            // given position.
            return new Prop(model, position);
        }

        public static Blip CreateBlip(Vector3 position) => new Blip(position);

        public static Camera CreateCamera(Vector3 position, Vector3 rotation, float fieldOfView) => new Camera(position, fieldOfView);

        public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, Color color, bool bobUpAndDown, bool faceCamera, bool rotateY, string textueDict, string textureName, bool drawOnEntity)
        {
            Host.Draw("marker " + type + " at " + pos);
        }
    }

    public static class GameplayCamera
    {
        public static Vector3 Position => Game.Player.Character.Position;

        public static Vector3 Rotation => Vector3.Zero;
    }

    public struct Model
    {
        public Model(int hash)
        {
            Hash = hash;
        }

        public Model(PedHash hash) : this((int)hash)
        {
        }

        /// <summary>
        /// The game's hash of a model name: Jenkins' one-at-a-time hash of the lower-case name.
        /// </summary>
        public Model(string name)
        {
            uint hash = 0;
            foreach (byte character in Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
            {
                hash += character;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            Hash = (int)hash;
        }

        public int Hash { get; }

        public bool IsValid => Hash != 0;

        public bool IsPed => IsValid;

        public bool IsLoaded => Host.LoadedModels.Contains(Hash);

        public void Request()
        {
            if (IsValid)
            {
                Host.LoadedModels.Add(Hash);
            }
        }

        public bool Request(int timeout)
        {
            Request();
            return IsLoaded;
        }

        public void MarkAsNoLongerNeeded()
        {
        }

        public static bool operator ==(Model left, Model right) => left.Hash == right.Hash;

        public static bool operator !=(Model left, Model right) => left.Hash != right.Hash;

        public override bool Equals(object obj) => obj is Model model && model.Hash == Hash;

        public override int GetHashCode() => Hash;
    }
}
