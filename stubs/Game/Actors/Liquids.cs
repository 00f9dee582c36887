// Stand-in for the game's liquid kinds and the interface of things that float or swim in a liquid.
using UnityEngine;

public enum LiquidType
{
    Water,
    Tar,
    Lava,
}

public interface IWaterInteractable
{
    void SetLiquidLevel(float level, LiquidType type, Component liquidObj);
    int Increment(LiquidType type);
    int Decrement(LiquidType type);
}

/// <summary>Things stepped once per physics tick by <see cref="MonoUpdaters"/>.</summary>
public interface IMonoUpdater
{
    void CustomFixedUpdate(float fixedDeltaTime);
}
