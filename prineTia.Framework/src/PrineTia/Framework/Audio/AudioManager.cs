/*
 * Keeps one XACT audio engine with its sound and wave banks in static state and plays named cues
 * from them. Initialize must run first: it replaces any earlier engine and banks and sets the flag
 * that PlayCue requires and Update checks. Cues played with an emitting object are tracked; each
 * Update moves the shared listener to the camera, refreshes every tracked cue against it, disposes
 * the stopped ones and then ticks the engine.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using Xclna.Xna.Animation;
using PrineTia.Framework.Graphics;

namespace PrineTia.Framework.Audio
{
    /// <summary>
    /// Static class containing functionality to manage audio.
    /// </summary>
    public static class AudioManager
    {
        /// <summary>
        /// Set only by Initialize; until then Update returns at once and PlayCue throws.
        /// </summary>
        private static bool _isInitialized = false;
        private static AudioEngine _audioEngine;
        private static SoundBank _soundBank;
        private static WaveBank _waveBank;
        /// <summary>
        /// One listener object is reused for the whole program; Update overwrites its fields each
        /// frame, and PlayCue applies it to new positional cues.
        /// </summary>
        private static AudioListener _listener = new AudioListener();
        /// <summary>
        /// Only cues played with an emitting object are held here, and Update removes each one once
        /// it has stopped.
        /// </summary>
        private static LinkedList<PositionalCue> _positionalCueList = new LinkedList<PositionalCue>();

        /// <summary>
        /// Gets the audio engine.
        /// </summary>
        /// <value>The audio engine.</value>
        public static AudioEngine AudioEngine
        {
            get { return AudioManager._audioEngine; }
        }

        /// <summary>
        /// Initializes the audio manager with the specified audio settings file (XGS).
        /// </summary>
        /// <param name="settingsFileName">The name of the audio settings file.</param>
        /// <param name="soundBankName">The name of the sound bank.</param>
        /// <param name="waveBankName">The name of the wave bank.</param>
        public static void Initialize(string settingsFileName, string soundBankName, string waveBankName)
        {
            // Calling Initialize again disposes the previous engine and banks before it builds new
            // ones.
            if (_audioEngine != null)
                _audioEngine.Dispose();
            if (_soundBank != null)
                _soundBank.Dispose();
            if (_waveBank != null)
                _waveBank.Dispose();

            // The engine is created first because both banks are built against it.
            _audioEngine = new AudioEngine(settingsFileName);
            _soundBank = new SoundBank(_audioEngine, soundBankName);
            _waveBank = new WaveBank(_audioEngine, waveBankName);

            // Entries from an earlier initialization are forgotten, so Update no longer touches
            // cues from the old banks.
            _positionalCueList.Clear();
            _isInitialized = true;
        }

        /// <summary>
        /// Updates the specified camera.
        /// </summary>
        /// <param name="camera">The camera.</param>
        public static void Update(Camera camera)
        {
            // If it is not initialized, it should not be updated.
            if (!_isInitialized)
                return;

            // Update audio listener.
            if (camera == null)
            {
                // Without a camera the listener sits still at the origin, facing Vector3.Forward
                // (0, 0, -1), with Vector3.Up (0, 1, 0) as up.
                _listener.Position = Vector3.Zero;
                _listener.Velocity = Vector3.Zero;
                _listener.Forward = Vector3.Forward;
                _listener.Up = Vector3.Up;
            }
            else
            {
                _listener.Position = camera.AbsolutePosition;
                _listener.Velocity = camera.Velocity;
                _listener.Forward = camera.Forward;
                _listener.Up = camera.Up;
            }

            // Update and purge positional list.
            LinkedListNode<PositionalCue> current = _positionalCueList.First;
            while (current != null)
            {
                // The next node is read before any removal, because a removed node no longer links
                // to the rest of the list.
                LinkedListNode<PositionalCue> next = current.Next;
                // A stopped cue is disposed and its node dropped; a playing or paused cue is
                // passed the current listener instead.
                if (current.Value.Cue.IsStopped)
                {
                    current.Value.Cue.Dispose();
                    _positionalCueList.Remove(current);
                }
                else
                {
                    current.Value.Update(_listener);
                }
                current = next;
            }

            // Update audio engine.
            _audioEngine.Update();
        }

        /// <summary>
        /// Plays the specified cue.
        /// </summary>
        /// <param name="cueName">The name of the cue.</param>
        /// <returns>Cue.</returns>
        public static Cue PlayCue(string cueName)
        {
            return AudioManager.PlayCue(cueName, null);
        }

        /// <summary>
        /// Plays the specified cue.
        /// </summary>
        /// <param name="cueName">The name of the cue.</param>
        /// <param name="emittingObject">The emitting object.</param>
        /// <returns>Cue.</returns>
        public static Cue PlayCue(string cueName, ObjectX emittingObject)
        {
            // If the audio manager hasn't been initialized, throw a new exception.
            if (!_isInitialized)
                throw new Exception("The audio manager must be initialized before a cue can be played.");

            // Get the cue.
            Cue cue;
            try
            {
                cue = _soundBank.GetCue(cueName);
            }
            catch (Exception)
            {
                // Any failure from the lookup, not only a missing name, becomes this
                // ArgumentException, and the first exception is not kept as the inner exception.
                throw new ArgumentException(string.Format("A cue named {0} could not be found in the sound bank.", cueName), "cueName");
            }

            // If the cue is positional, play it as such.
            if (emittingObject != null)
            {
                PositionalCue positionalCue = new PositionalCue(cue, emittingObject);
                // The listener is applied before Play, so the cue has it before it starts
                // sounding; the list entry lets Update keep it current.
                positionalCue.Update(_listener);
                _positionalCueList.AddLast(positionalCue);
            }
            // Cues with no emitter are not tracked, so nothing here disposes them.
            cue.Play();
            return cue;
        }

        /// <summary>
        /// Sets the volume of the specified category.
        /// </summary>
        /// <param name="categoryName">Name of the category.</param>
        /// <param name="volume">The volume.</param>
        public static void SetCategoryVolume(string categoryName, float volume)
        {
            AudioCategory category;
            try
            {
                category = _audioEngine.GetCategory(categoryName);
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is translated, and the name is checked before the
                // volume, so an unknown name with a negative volume reports the name.
                throw new ArgumentException("A category named " + categoryName + " does not exist.", "category");
            }

            if (volume < 0.0f)
                throw new ArgumentException("Volume values cannot be negative.", "volume");

            category.SetVolume(volume);
        }
    }
}
