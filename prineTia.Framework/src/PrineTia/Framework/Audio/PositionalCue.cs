/*
 * Ties a sound cue to a scene object and keeps its 3D position current. Each call to Update copies
 * the object's world position, velocity and facing into a private emitter, then applies 3D
 * positioning against the listener it is given. The sound follows the object only as often as the
 * caller calls Update.
 */
using System;
using Microsoft.Xna.Framework.Audio;
using PrineTia.Framework.Graphics;

namespace PrineTia.Framework.Audio
{
    /// <summary>
    /// Manages an XNA 3-D Cue which requires an AudioListener and AudioEmitter (various properties from the 
    /// clients scene camera and object).
    /// </summary>
    internal class PositionalCue
    {
        #region Attributes
        AudioEmitter _emitter;
        Cue _cue;
        ObjectX _object;
        #endregion

        #region Properties
        public Cue Cue
        {
            get { return _cue; }
        }

        public ObjectX Object
        {
            get { return _object; }
        }
        #endregion

        #region Methods
        public PositionalCue(Cue cue, ObjectX obj)
        {
            _cue = cue;
            _object = obj;
            // One emitter per cue, reused on every update.
            _emitter = new AudioEmitter();
        }

        /// <summary>
        /// Assigns the current position of the _object for this Cue.
        /// </summary>
        /// <param name="listener"></param>
        public void Update(AudioListener listener)
        {
            _emitter.Position = _object.AbsolutePosition;
            _emitter.Velocity = _object.Velocity;
            // Forward and Up come from the object's transformation matrix, so the emitter turns
            // with the object.
            _emitter.Forward = _object.Transformation.Forward;
            _emitter.Up = _object.Transformation.Up;
            _cue.Apply3D(listener, _emitter);
        }
        #endregion
    }
}
