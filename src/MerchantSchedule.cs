/*
 * Builds a seated idle timeline from elapsed time and a seed, so the same inputs always give the
 * same clip and position. The first 12 seconds play SeatedIdle and the next 8 play Drink; after
 * that, seeded phases alternate a rest of 13 to 31 seconds with one of five actions.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TravelingMerchant;

public static class MerchantIdle
{
    private static readonly string[] actions =
        { "Straighten", "WeightShift", "LookAround", "SeatedTalk", "Drink" };
    private static readonly float[] lengths = { 9f, 10f, 11f, 7f, 8f };

    /// <summary>
    /// Mixes bits with xor-shifts and multiplies, so neighbouring inputs give unrelated outputs.
    /// </summary>
    private static uint Hash(uint x)
    {
        x ^= x >> 16; x *= 0x7feb352dU; x ^= x >> 15; x *= 0x846ca68bU; return x ^ (x >> 16);
    }
    public static bool IsSeated(string s) => s == "SeatedIdle" || s == "Toast" ||
        Array.IndexOf(actions, s) >= 0;

    public static void Select(float elapsed, uint seed, out string clip, out float time)
    {
        elapsed = Mathf.Max(0, elapsed);
        if (elapsed < 12)
        {
            clip = "SeatedIdle"; time = elapsed; return;
        }
        if (elapsed < 12 + 8)
        {
            clip = "Drink"; time = elapsed - 12; return;
        }
        elapsed -= 12 + 8;
        // Starts at Drink's index, so the first random action cannot repeat the Drink just played.
        int previous = 4;
        for (uint phase = 0; phase < 4096; phase++)
        {
            uint r = Hash(seed + phase * 0x9e3779b9U);
            // Rest lasts 13 + (0 to 18) seconds; SeatedIdle loops every 12 seconds from a seeded
            // offset of 0 to 11.
            float rest = 13 + r % 19;
            if (elapsed < rest) { clip = "SeatedIdle"; time = Mathf.Repeat(elapsed + ((r >> 8) % 12), 12f); return; }
            elapsed -= rest;
            // Picks from four slots and shifts any slot at or above the previous index up by one,
            // so an action never repeats back to back.
            int index = (int)((r >> 16) % 4);
            if (index >= previous) index++;
            if (elapsed < lengths[index]) { clip = actions[index]; time = elapsed; return; }
            elapsed -= lengths[index];
            previous = index;
        }
        // Only reached after 4096 phases; it plain loops SeatedIdle.
        clip = "SeatedIdle"; time = Mathf.Repeat(elapsed, 12f);
    }
}
