/*
 * A single-use token that matches one button and effect prefab instance in one frame.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    internal sealed class TabAudioTicket
    {
        private readonly ButtonSfx button;
        private readonly GameObject prefab;
        private readonly int frame;
        private bool consumed;
        internal TabAudioTicket(ButtonSfx button, GameObject prefab, int frame){ this.button = button; this.prefab = prefab; this.frame = frame; }
        /// <summary>
        /// Compares by reference, so an equal but different instance fails; e.g. ticket for frame
        /// 120 rejects frame 121.
        /// </summary>
        internal bool Matches(ButtonSfx source, GameObject effect, int currentFrame){ return !consumed && frame == currentFrame && ReferenceEquals(button, source) && ReferenceEquals(prefab, effect); }
        /// <summary>
        /// Succeeds at most once: the first match sets consumed, so repeats return false.
        /// </summary>
        internal bool Consume(ButtonSfx source, GameObject effect, int currentFrame)
        { if (!Matches(source, effect, currentFrame)) return false; consumed = true; return true; }
    }
}
