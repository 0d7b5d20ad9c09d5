/*
 * Checks Beedle once he is summoned: his motions from arrival to departure, where he looks, his
 * blinking and lamp, the two-track music near him, and his voice lines. Tests watch MerchantBody,
 * its Presentation and MerchantAudio while Engine.Run advances frames until a condition holds or
 * time runs out. MerchantAudio.Track is checked directly at fixed times.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TravelingMerchant.Tests
{
    public class PresenceTests
    {
        static AudioSource Source(MerchantBody beedle, string name) => beedle.transform.Find(name).GetComponent<AudioSource>();
        /// <summary>
        /// Reads MusicMan's private m_musicSource through a Harmony field accessor, so tests can
        /// see how loud the game's own music is.
        /// </summary>
        static AudioSource GameMusic => AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource")(MusicMan.instance);

        /// <summary>
        /// Writes a two-second mono 16-bit PCM WAV at 8000 Hz: a RIFF header, then a sine tone. The
        /// tone is silent for 800 samples and sounding for the next 800, alternating.
        /// </summary>
        static void WriteVoice(string folder, string file)
        {
            Directory.CreateDirectory(folder);
            using var wav = new BinaryWriter(File.Create(Path.Combine(folder, file)));
            const int rate = 8000, samples = rate * 2;
            wav.Write("RIFF"u8); wav.Write(36 + samples * 2); wav.Write("WAVEfmt "u8); wav.Write(16); wav.Write((short)1); wav.Write((short)1);
            wav.Write(rate); wav.Write(rate * 2); wav.Write((short)2); wav.Write((short)16); wav.Write("data"u8); wav.Write(samples * 2);
            for (int i = 0; i < samples; i++) wav.Write((short)(System.Math.Sin(i * .3) * 12000 * (i / 800 % 2)));
        }

        [Fact]
        public void HeWalksReachesForHisTraySitsTradesStandingAndWalksOff()
        {
            Player player = World.Start();
            GameObject sign = player.Summon();
            Engine.Step();
            MerchantBody beedle = World.Beedle();
            Transform ankle = beedle.GetComponentsInChildren<Transform>().First(t => t.name == "Ankle_L");
            var motions = new List<string>(); var strides = new HashSet<int>();
            // Records each change of motion, and while he walks records the left ankle's forward
            // offset in his own frame in whole centimetres. More than five distinct offsets means
            // his legs really move.
            bool Watch(string until)
            {
                if (motions.LastOrDefault() != beedle.CurrentMotion) motions.Add(beedle.CurrentMotion);
                if (beedle.CurrentMotion == "Walk") strides.Add(Mathf.RoundToInt(beedle.transform.InverseTransformPoint(ankle.position).z * 100));
                return beedle.CurrentMotion == until;
            }
            Assert.True(Engine.Run(80f, () => Watch("RetrieveTray")));
            Assert.Contains("Walk", motions);
            Assert.True(strides.Count > 5);
            Assert.True(beedle.CanTrade);

            player.transform.position = beedle.transform.position + beedle.transform.forward;
            Engine.Step();
            player.Interact(beedle.gameObject, false, false);
            // Trading before he sits keeps him standing. Closing the shop must then give stow
            // tray, sit down and seated idle, in that order.
            Assert.True(Engine.Run(5f, () => beedle.CurrentMotion == "StandingTrade"));
            StoreGui.instance.Hide();
            motions.Clear();
            Assert.True(Engine.Run(20f, () => Watch("SeatedIdle")));
            Assert.Equal(new[] { "StowTray", "SitDown", "SeatedIdle" }, motions.Where(m => m is "StowTray" or "SitDown" or "SeatedIdle"));

            // Three metres to his right he turns toward the player (positive yaw) but offers no
            // trade. Just left and ahead he turns the other way and shows the Use prompt. Eight
            // metres off he looks ahead again.
            player.transform.position = beedle.transform.position + beedle.transform.right * 3f;
            Engine.Run(3f);
            Assert.True(beedle.AttentionYaw > 10f);
            Assert.Equal("Beedle", beedle.GetComponent<Trader>().GetHoverText());
            player.transform.position = beedle.transform.position - beedle.transform.right * 1.2f + beedle.transform.forward * .5f;
            Engine.Run(3f);
            Assert.True(beedle.AttentionYaw < -10f);
            Assert.Equal("Beedle\n[<color=yellow><b>$KEY_Use</b></color>] Trade", beedle.GetComponent<Trader>().GetHoverText());
            player.transform.position = beedle.transform.position + beedle.transform.right * 8f;
            Engine.Run(3f);
            Assert.InRange(beedle.AttentionYaw, -1f, 1f);
            Assert.True(Engine.Run(6f, () => beedle.Presentation.BlinkAmount > .5f));

            Assert.False(beedle.Presentation.LampOn);
            // Setting the clock to 0.9 of the way through the sixth day lights his lamp on the
            // next frame.
            ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 5.9);
            Engine.Step();
            Assert.True(beedle.Presentation.LampOn);

            sign.GetComponent<ZNetView>().Destroy();
            motions.Clear();
            // Watch("") never matches, so all ten seconds run. From StandUp on, the next four
            // motions must be standing up, retrieving the tray, standing idle and walking off.
            Engine.Run(10f, () => Watch(""));
            Assert.Equal(new[] { "StandUp", "RetrieveTray", "StandingIdle", "Walk" }, motions.SkipWhile(m => m != "StandUp").Take(4));
            Assert.False(beedle.CanTrade);
            Assert.Equal("Beedle\nLeaving camp", beedle.GetComponent<Trader>().GetHoverText());
        }

        [Fact]
        public void TracksCrossfadeInALoop()
        {
            // Tracks of 60 and 40 seconds overlap by four, with half weight mid-fade. Track 1
            // starts at 56, so at 58 both are at 0.5. Track 0 restarts at 92, so at 102 it is 10
            // seconds in. At 97 track 1 is 41 seconds in, past its end, with weight 0.
            void At(double elapsed, int index, float position, float weight)
            {
                MerchantAudio.Track(elapsed, 60, 40, index, out float p, out float w);
                Assert.Equal(position, p, 3); Assert.Equal(weight, w, 3);
            }
            At(2, 0, 2, .5f); At(10, 0, 10, 1); At(10, 1, 0, 0);
            At(58, 0, 58, .5f); At(58, 1, 2, .5f); At(80, 1, 24, 1);
            At(92 + 10, 0, 10, 1); At(97, 1, 41, 0);
        }

        [Fact]
        public void HisMusicRisesNearHimFollowsTheSettingsDucksTheGameAndStopsWhenHeLeaves()
        {
            Player player = World.Start();
            MerchantBody beedle = player.Invite();
            AudioSource first = Source(beedle, "BeedleMusic0"), second = Source(beedle, "BeedleMusic1");
            // Volume sums both sources, since the music crossfades between them.
            bool Playing() => first.isPlaying || second.isPlaying;
            float Volume() => first.volume + second.volume;
            Engine.Run(3f);
            Assert.False(Playing());
            Assert.Equal(.6f, GameMusic.volume, 3);

            player.transform.position = beedle.transform.position + beedle.transform.forward * 1.5f;
            // Within 1.5 metres his music plays at MusicVolume's default 0.35 and the game's music
            // drops from 0.6 to 0. Volume is MusicVolume times master volume, so 0.2 at half
            // master gives 0.1, and master 0 stops it.
            Assert.True(Engine.Run(3f, () => Playing() && Volume() > .34f));
            Assert.Equal(.35f, Volume(), 2);
            Assert.Equal(0f, GameMusic.volume, 3);
            Plugin.MusicVolume.Value = .2f;
            Engine.Run(.5f);
            Assert.Equal(.2f, Volume(), 2);
            MusicMan.m_masterMusicVolume = .5f;
            Engine.Run(.5f);
            Assert.Equal(.1f, Volume(), 2);
            MusicMan.m_masterMusicVolume = 0f;
            Engine.Run(2f);
            Assert.False(Playing());
            MusicMan.m_masterMusicVolume = 1f;
            Assert.True(Engine.Run(3f, Playing));
            // Muting stops his music and returns the game's 0.6.
            Plugin.MuteMusic.Value = true;
            Engine.Run(2f);
            Assert.False(Playing());
            Assert.Equal(.6f, GameMusic.volume, 3);
            Plugin.MuteMusic.Value = false;
            Assert.True(Engine.Run(3f, Playing));

            // Stepping back to 4.5 metres stops the music, and so does removing the sign the
            // server records under tm.sign.
            player.transform.position += beedle.transform.forward * 3f;
            Engine.Run(2f);
            Assert.False(Playing());
            player.transform.position = beedle.transform.position + beedle.transform.forward * 1.5f;
            Assert.True(Engine.Run(3f, Playing));
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(Server.Active.GetZDOID("tm.sign"))));
            Engine.Run(2f);
            Assert.False(Playing());
        }

        [Fact]
        public void HeSpeaksOnArrivalGreetingPurchaseAndFarewellWithItsSettings()
        {
            // Voices are read from config/TravelingMerchant/voices. The greeting-1 file serves as
            // the greeting clip, while whisper.wav holds text and gives no clip.
            string folder = World.NewFolder(), voices = Path.Combine(folder, "BepInEx", "config", "TravelingMerchant", "voices");
            WriteVoice(voices, "greeting-1.wav");
            WriteVoice(voices, "purchase_loud.wav");
            File.WriteAllText(Path.Combine(voices, "whisper.wav"), "not a voice");
            Player player = World.Start(folder);
            player.Give("Coins", 100);
            // Wood is unlocked before he arrives; the later purchase costs 2 of the 100 coins.
            ZoneSystem.instance.SetGlobalKey(MerchantEconomy.Key("Wood"));
            player.Summon();
            Engine.Step();
            MerchantBody beedle = World.Beedle();
            var audio = beedle.GetComponent<MerchantAudio>();
            AudioSource voice = Source(beedle, "BeedleVoice");
            Assert.True(audio.ArrivalQueued);
            Assert.Equal("arrival", voice.clip.name);
            Assert.Equal("greeting-1", audio.VoiceClip("greeting").name);
            Assert.Null(audio.VoiceClip("whisper"));

            Assert.True(Engine.Run(80f, () => beedle.CurrentMotion == "SeatedIdle"));
            player.transform.position = beedle.transform.position + beedle.transform.forward;
            Engine.Step();
            Plugin.VoiceVolume.Value = .5f;
            player.Interact(beedle.gameObject, false, false);
            Assert.Equal(1, audio.TradeCalls);
            Assert.True(Engine.Run(1f, () => beedle.Presentation.SpeechAmount > .2f));
            // The voice plays at exactly VoiceVolume, 0.5. Pausing stops it, unpausing resumes it,
            // and muting stops it within one frame.
            Assert.Equal(.5f, voice.volume, 3);
            Game.Pause();
            Engine.Run(.5f);
            Assert.True(audio.Paused);
            Assert.False(voice.isPlaying);
            Game.Unpause();
            Engine.Run(.5f);
            Assert.True(voice.isPlaying);
            Plugin.MuteVoice.Value = true;
            Engine.Step();
            Assert.False(voice.isPlaying);
            Plugin.MuteVoice.Value = false;

            Engine.Run(1f);
            StoreGui.instance.m_buyButton.Press();
            Engine.Step();
            Assert.Equal(1, audio.PurchaseCalls);
            Assert.Equal(98, player.Count("Coins"));
            Assert.Equal(0, audio.FarewellCalls);
            // No farewell while the player stays near; at five metres, two frames bring exactly
            // one farewell.
            player.transform.position = beedle.transform.position + beedle.transform.forward * 5f;
            Engine.Step(); Engine.Step();
            Assert.Equal(1, audio.FarewellCalls);
            Assert.Equal("farewell", voice.clip.name);
        }
    }
}
