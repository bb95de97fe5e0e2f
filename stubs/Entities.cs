// Stand-in of ScriptHookVDotNet's world objects: plain records in the host's object list, with a
// fight task that the host's frames play out (Host.cs).
using GTA.Math;

namespace GTA
{
    public abstract class PoolObject
    {
        protected PoolObject()
        {
            Handle = Host.NextHandle();
            Host.Objects.Add(this);
        }

        public int Handle { get; }

        public bool Exists() => Host.Objects.Contains(this);

        public void Delete() => Host.Objects.Remove(this);
    }

    public abstract class Entity : PoolObject
    {
        internal Entity(Model model, Vector3 position)
        {
            Model = model;
            Position = position;
            Health = 200;
        }

        public Model Model { get; }

        public Vector3 Position { get; set; }

        public float Heading { get; set; }

        public int Health { get; set; }

        public bool IsAlive => Health > 0;

        public bool IsInvincible { get; set; }

        internal Entity AttachedTo { get; set; }

        public bool IsAttachedTo(Entity entity) => AttachedTo == entity;
    }

    public sealed class Ped : Entity
    {
        internal Ped(Model model, Vector3 position) : base(model, position)
        {
            Task = new TaskInvoker(this);
        }

        public int Armor { get; set; }

        public bool BlockPermanentEvents { get; set; }

        public bool AlwaysKeepTask { get; set; }

        public WeaponCollection Weapons { get; } = new WeaponCollection();

        public TaskInvoker Task { get; }

        internal Ped FightTarget { get; set; }

        internal int NextPunch { get; set; }
    }

    public sealed class Prop : Entity
    {
        internal Prop(Model model, Vector3 position) : base(model, position)
        {
        }
    }

    public sealed class TaskInvoker
    {
        private readonly Ped ped;

        internal TaskInvoker(Ped ped)
        {
            this.ped = ped;
        }

        public void FightAgainst(Ped target)
        {
            ped.FightTarget = target;
            ped.NextPunch = Host.GameTime + 1000;
        }

        /// <summary>
        /// The duration is ignored and the ped only stops fighting, unlike ScriptHookVDotNet, where
        /// the ped is told to stand still for that many milliseconds.
        /// </summary>
        public void StandStill(int duration) => ped.FightTarget = null;

        public void ClearAllImmediately() => ped.FightTarget = null;

        /// <summary>
        /// No animation is played: this only drops any fight target, unlike ScriptHookVDotNet,
        /// where the ped starts the named animation.
        /// </summary>
        public void PlayAnimation(string animDict, string animName, float blendInSpeed, float blendOutSpeed, int duration, AnimationFlags flags, float playbackRate) => ped.FightTarget = null;
    }

    public sealed class WeaponCollection
    {
        public Weapon Current { get; } = new Weapon();

        public void Select(WeaponHash weaponHash, bool equipNow) => Current.Hash = weaponHash;
    }

    public sealed class Weapon
    {
        public WeaponHash Hash { get; internal set; }
    }

    public sealed class Blip : PoolObject
    {
        internal Blip(Vector3 position)
        {
            Position = position;
        }

        public Vector3 Position { get; }

        public BlipSprite Sprite { get; set; }

        public BlipColor Color { get; set; }

        public float Scale { get; set; }

        public string Name { get; set; }

        public bool IsShortRange { get; set; }
    }

    public sealed class Camera : PoolObject
    {
        internal Camera(Vector3 position, float fieldOfView)
        {
            Position = position;
            FieldOfView = fieldOfView;
        }

        public Vector3 Position { get; set; }

        public float FieldOfView { get; set; }

        public Vector3 PointedAt { get; private set; }

        public void PointAt(Vector3 target) => PointedAt = target;
    }
}
