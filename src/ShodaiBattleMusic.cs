/*
 * Loops a non-spatial battle track while a unit of the Shodai blueprint is alive during battle.
 * Start adds the source and loads the embedded clip through a coroutine callback, and the caller
 * passes the current unit list to Refresh.
 */
using System.Collections;
using UnityEngine;

namespace BraneVio.ValdaLor
{
    public sealed class ShodaiBattleMusic : MonoBehaviour
    {
        private AudioSource source;

        private IEnumerator Start()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.volume = 0.65f;
            yield return ShodaiRoarAudio.LoadEmbedded("Godzilla_Battle_M1.mp3", AudioType.MPEG, clip => source.clip = clip);
        }

        public void Refresh(Landfall.TABS.Unit[] units)
        {
            // Refresh does nothing until the clip has finished loading.
            if (source == null || source.clip == null) return;
            if (ShodaiCreature.Battle)
                foreach (Landfall.TABS.Unit unit in units)
                    if (unit.unitBlueprint == ShodaiPlugin.Blueprint && unit.isActiveAndEnabled && !unit.dead && unit.data != null && !unit.data.Dead && unit.data.health > 0f)
                    {
                        if (!source.isPlaying) source.Play();
                        return;
                    }
            // The track stops when no such unit is found or when ShodaiCreature.Battle is false.
            if (source.isPlaying) source.Stop();
        }
    }
}
