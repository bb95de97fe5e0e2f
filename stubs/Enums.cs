// Stand-in of ScriptHookVDotNet's enums: the names that the script and the host use, with values of
// the stand-in's own.
using System;

namespace GTA
{
    public enum Control
    {
        Aim,
        Attack,
        Context,
        Enter,
        FrontendAccept,
        FrontendCancel,
        FrontendDown,
        FrontendLeft,
        FrontendRight,
        FrontendUp,
        Jump,
        MeleeAttackAlternate,
        MeleeAttackHeavy,
        MoveLeftRight,
        MoveUpDown
    }

    public enum WeaponHash : uint
    {
        Unarmed
    }

    // The stand-in has no game files, so it names no models: a model is taken by name or hash.
    public enum PedHash : uint
    {
    }

    public enum BlipSprite
    {
    }

    public enum BlipColor
    {
    }

    public enum MarkerType
    {
        VerticalCylinder
    }

    [Flags]
    public enum AnimationFlags
    {
        Loop = 1
    }
}
