/*
 * Holds the settings shared by every scene light (on/off, color, falloff, range and intensity) and
 * writes them into a shader structure parameter. The setters clamp each value, so the stored
 * fields are always within range. Color is stored as a Vector4 for the shader, but the editor sees
 * it as a Color, through a converter and a picker. Lights are forced to be depth sorted. A
 * subclass calls the base Assign first and then writes its own structure members.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics
{
    /// <summary>
    /// Abstract base class for all light objects within the game.
    /// </summary>
    /// <see cref="PrineTia.Framework.Graphics.ObjectX"/>
    [XmlSerializable]
    public abstract class Light : ToolObject
    {
        #region Attributes
        bool _isOn = true;
        /// <summary>
        /// Stored as a Vector4 so Assign can pass it straight to the shader; the Color property
        /// converts on each get and set, so values set through it are limited to Color's byte
        /// channels.
        /// </summary>
        Vector4 _color = Vector4.One;
        float _falloff = 2.0f;
        float _range = 100.0f;
        float _intensity = 1.0f;
        #endregion
        
        #region Properties
        /// <summary>
        /// If true, light is emitted.  Default is true.
        /// </summary>
        [Category("Light"), Description("If true, light is emitted."), DisplayName("On")]
        public bool IsOn
        {
            get { return _isOn; }
            set { _isOn = value; }
        }
        /// <summary>
        /// Color of the light emitted.  Default is Vector4.One.
        /// </summary>
        [Category("Light"), Description("Color of the light emitted."), DisplayName("Color")]
        [TypeConverterAttribute( typeof( XNAColorConverter))]
        [Editor(typeof(XNAColorEditor), typeof(UITypeEditor))]
        public Color Color
        {
            get { return new Color(_color); }
            set { _color = value.ToVector4(); }
        }
        /// <summary>
        /// Falloff rate of the light.  Default is 2.0f.  [0.0f, 100.0f]
        /// </summary>
        [Category("Light"), Description("Falloff rate of the light. [0.0f, 100.0f]"), DisplayName("Falloff")]
        public float Falloff
        {
            get { return _falloff; }
            set { _falloff = MathHelper.Clamp(value, 0.0f, 100.0f); }
        }
        /// <summary>
        /// Range of the light.  Default is 100.0f.  [0.0f, float.PositiveInfinity]
        /// </summary>
        [Category("Light"), Description("Range of the light. [0.0f, float.PositiveInfinity]"), DisplayName("Range")]
        public float Range
        {
            get { return _range; }
            // Only negative values are cut off, for example -5 becomes 0; any positive value,
            // including infinity, is kept.
            set { _range = MathHelper.Clamp(value, 0.0f, float.PositiveInfinity); }
        }
        /// <summary>
        /// Intensity of the light.  Default is 1.0f.  [0.0f, 100.0f]
        /// </summary>
        [Category("Light"), Description("Intensity of the light. [0.0f, 100.0f]"), DisplayName("Intensity")]
        public float Intensity
        {
            get { return _intensity; }
            set { _intensity = MathHelper.Clamp(value, 0.0f, 100.0f); }
        }

        /// <summary>
        /// Light Is Always Depth Sorted
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public new bool IsDepthSorted
        {
            // The getter always returns true, and the setter ignores its value and writes true.
            // Because the property is declared with new, code that holds the object as the base
            // type reads the base property instead; the constructors keep that one true.
            get { return true; }
            set { base.IsDepthSorted = true; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Default Constructor
        /// </summary>
        public Light()
        {
            // Sets the base flag directly, so code that sees the object as the base type also
            // finds it depth sorted.
            base.IsDepthSorted = true;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="light">Source Light</param>
        public Light(Light light)
            : base(light)
        {
            // Copies the fields without going through the setters; the source values already
            // passed the clamps.
            _isOn = light._isOn;
            _color = light._color;
            _falloff = light._falloff;
            _range = light._range;
            _intensity = light._intensity;
        }

        /// <summary>
        /// Inheriting child should first call the base Assign code to set the common light attributes.
        /// </summary>
        /// <param name="lightParameter"></param>
        public virtual void Assign(EffectParameter lightParameter)
        {
            // The world position is sent with w = 1, the usual mark of a point rather than a
            // direction. Each member name here must match a field of the shader's light structure.
            lightParameter.StructureMembers["position"].SetValue(new Vector4(base.AbsolutePosition, 1));
            lightParameter.StructureMembers["color"].SetValue(_color);
            lightParameter.StructureMembers["falloff"].SetValue(_falloff);
            lightParameter.StructureMembers["range"].SetValue(_range);
            lightParameter.StructureMembers["intensity"].SetValue(_intensity);
        }
        #endregion
    }
}
