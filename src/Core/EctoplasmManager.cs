/*
 * Tracks a regenerating resource pool whose cap and regen rate grow with the number of dead or
 * disabled players in the director's list. Tick recomputes those limits on every call, refills
 * only while the local player is dead, and raises OnReachedFull only on the step into full.
 * TrySpend and RefillFraction change the pool and resync the full flag, so the event fires again
 * only after a later refill.
 */
using PoltergeistProtocol.Config;
using UnityEngine;

namespace PoltergeistProtocol.Core;

public sealed class EctoplasmManager
{
    public float Current { get; private set; }
    public float Max { get; private set; }
    public float RegenPerSecond { get; private set; }
    public int DeadCount { get; private set; }

    public event System.Action? OnReachedFull;

    /// <summary>
    /// Starts true so that a freshly reset, already full pool does not raise OnReachedFull on its
    /// first dead tick.
    /// </summary>
    private bool _wasFull = true;

    public EctoplasmManager()
    {
        Reset();
    }

    public void Reset()
    {
        var cfg = Plugin.ConfigSettings;
        DeadCount = 1;
        Max = cfg.BaseMaxEctoplasm.Value;
        RegenPerSecond = cfg.BaseRegenPerSecond.Value;
        Current = Max;
        _wasFull = true;
    }

    public void Tick(float deltaTime, bool isDead)
    {
        var cfg = Plugin.ConfigSettings;
        DeadCount = CountDeadPlayers();

        // Only dead players beyond the first add bonus; for example, 3 dead give 2 steps of extra
        // max and extra regen.
        int bonusDeadPlayers = Mathf.Max(0, DeadCount - 1);
        Max = cfg.BaseMaxEctoplasm.Value + bonusDeadPlayers * cfg.BonusMaxPerExtraDeadPlayer.Value;
        RegenPerSecond = cfg.BaseRegenPerSecond.Value + bonusDeadPlayers * cfg.BonusRegenPerExtraDeadPlayer.Value;

        if (!isDead)
        {
            // While alive there is no regen, but the pool is still cut down if Max has shrunk
            // since the last tick.
            Current = Mathf.Min(Max, Current);
            return;
        }

        if (Current < Max)
        {
            Current = Mathf.Min(Max, Current + RegenPerSecond * deltaTime);
        }

        // The 0.01 tolerance lets a float total that stops just short of Max still count as full.
        bool isFull = Current >= Max - 0.01f;
        if (isFull && !_wasFull)
        {
            OnReachedFull?.Invoke();
        }

        _wasFull = isFull;
    }

    public bool CanAfford(float cost)
    {
        return Current >= cost - 0.01f;
    }

    public bool TrySpend(float cost)
    {
        if (cost <= 0f)
        {
            return true;
        }

        if (!CanAfford(cost))
        {
            return false;
        }

        Current = Mathf.Max(0f, Current - cost);
        // Recomputed so a spend clears the full flag and the next refill to Max fires
        // OnReachedFull again.
        _wasFull = Current >= Max - 0.01f;
        return true;
    }

    public void RefillFraction(float fraction)
    {
        if (fraction <= 0f)
        {
            return;
        }

        Current = Mathf.Min(Max, Current + Max * fraction);
        _wasFull = Current >= Max - 0.01f;
    }

    private static int CountDeadPlayers()
    {
        var director = GameDirector.instance;
        if (director == null || director.PlayerList == null || director.PlayerList.Count == 0)
        {
            // Falls back to 1 when there is no director or no players, which is the same minimum
            // the loop result gets.
            return 1;
        }

        int count = 0;
        for (int i = 0; i < director.PlayerList.Count; i++)
        {
            PlayerAvatar avatar = director.PlayerList[i];
            if (avatar == null)
            {
                continue;
            }

            if (avatar.deadSet || avatar.isDisabled)
            {
                count++;
            }
        }

        // Keeps DeadCount at least 1 even when no avatar is flagged dead or disabled.
        return Mathf.Max(1, count);
    }
}
