/*
 * The call whistle. CallCommand sends it as a routed RPC to every peer with the caller's position,
 * and each peer plays a short whistle there, if CallWhistle is on, at WhistleVolume times the
 * game's volume. The sound is synthesized once: two rising notes.
 */
using System;
using UnityEngine;

namespace TameCompanions
{
    internal static class Whistle
    {
        internal const string Rpc = "TC_Whistle";
        private const int Rate = 44100;

        /// <summary>
        /// The RPC object the handler was registered on; a new one (after a new connection) is
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _registered;
        private static AudioClip _clip;

        internal static void EnsureRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registered) return;
            rpc.Register<Vector3>(Rpc, RPC_Whistle);
            _registered = rpc;
        }

        internal static void Send(Vector3 pos)
        {
            try
            {
                EnsureRpc();
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pos);
            }
            catch (Exception e) { TameCompanionsPlugin.WarnOnce("Whistle", "Pfiff: " + e.Message); }
        }

        private static void RPC_Whistle(long sender, Vector3 pos)
        {
            if (!Cfg.CallWhistle.Value) return;
            float volume = Cfg.WhistleVolume.Value * AudioListener.volume;
            if (volume <= 0f) return;
            GameObject go = new GameObject("TC_Whistle");
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = Clip();
            src.volume = volume;
            src.spatialBlend = 1f;
            src.Play();
            UnityEngine.Object.Destroy(go, src.clip.length + 0.1f);
        }

        /// <summary>
        /// Two notes of 0.22 s each, rising from 1.6 to 2.6 kHz, with a soft attack and release.
        /// </summary>
        private static AudioClip Clip()
        {
            if (_clip != null) return _clip;
            const float note = 0.22f, gap = 0.08f;
            int n = (int)(Rate * (note * 2f + gap));
            float[] data = new float[n];
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                float local = t < note ? t : t - note - gap;
                if (local < 0f || local > note) continue;
                float freq = 1600f + 1000f * (local / note);
                phase += 2.0 * Math.PI * freq / Rate;
                data[i] = 0.6f * Mathf.Sin((float)phase) * Mathf.Sin(Mathf.PI * local / note);
            }
            _clip = AudioClip.Create("TC_Whistle", n, 1, Rate, false);
            _clip.SetData(data, 0);
            return _clip;
        }

        internal static bool HasAudio(GameObject prefab)
        {
            return prefab != null && prefab.GetComponentInChildren<AudioSource>() != null;
        }
    }
}
