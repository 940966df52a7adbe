/*
 * Reads named string settings and converts them on demand into text, true/false values, signed and
 * unsigned integers, GUIDs or enum values. Every typed getter goes through the same lookup, which
 * either returns the stored text, substitutes the caller's default text, or throws when the key is
 * missing and no default was given. The chosen text is then parsed with the matching TryParse, and
 * any parse failure becomes an exception naming the key and the target type.
 */
using System;


namespace prineTia.Framework
{
  public class xParamDictionary : xParamDictionaryBase<string>
  {
    public xParamDictionary() { }

    /// <summary>
    /// Copying is handed to the base class; Clone relies on this constructor.
    /// </summary>
    public xParamDictionary( xParamDictionary params_ )
    : base( params_ )
    { }

    /// <summary>
    /// Keys in a Dictionary are already unique, so each entry is added exactly once.
    /// </summary>
    public xParamDictionary( System.Collections.Generic.Dictionary<string, string> params_ )
    {
      foreach ( System.Collections.Generic.KeyValuePair<string, string> kvp in params_ )
      {
        Add( kvp.Key, kvp.Value );
      }
    }

    public xParamDictionary Clone()
    {
      return new xParamDictionary( this );
    }


    /// <summary>
    /// One shared instance is returned to every caller, so anything added to it is seen by all
    /// users of Empty.
    /// </summary>
    public static readonly xParamDictionary Empty = new xParamDictionary();


    /// <summary>
    /// A key that is present always wins over the default. The default only replaces a missing key,
    /// and a null default turns a missing key into an exception. Both the stored text and the
    /// default text go through the same parsing afterwards.
    /// </summary>
    string GetValueStr( string key_, string default_ = null )
    {
      string str;
      if ( !TryGetValue( key_, out str) )
      {
        if ( default_ == null )
          throw new Exception( "Param '" + key_ + "' not found." );
        str = default_;
      }

      return str;
    }


    public string ParamString( string key_, string default_ = null )
    {
      return GetValueStr( key_, default_ );
    }

    public bool ParamBool( string key_, string default_ = null )
    { 
      bool value;
      // A malformed stored value is not replaced by the default. For example, with "Flag" stored
      // as "yes" and a default of "true", this still throws, because "yes" is the text that gets
      // parsed.
      if ( !Boolean.TryParse( GetValueStr( key_, default_ ), out value ) )
        throw new Exception( "Param value for '" + key_ + "' can't be parsed as 'bool'." );
      return value;
    }

    public long ParamLong( string key_, string default_ = null )
    {
      long value;
      // A missing key with default "25" returns 25. A stored value such as "9999999999999999999"
      // lies outside the long range, so it fails and throws.
      if ( !Int64.TryParse( GetValueStr( key_, default_ ), out value ) )
        throw new Exception( "Param value for '" + key_ + "' can't be parsed as 'long'." );
      return value;
    }

    public ulong ParamULong( string key_, string default_ = null )
    {
      ulong value;
      // Unsigned parsing rejects a sign, so a stored "-1" throws here instead of wrapping around.
      if ( !UInt64.TryParse( GetValueStr( key_, default_ ), out value ) )
        throw new Exception( "Param value for '" + key_ + "' can't be parsed as 'ulong'." );
      return value;
    }

    public int ParamInt( string key_, string default_ = null )
    {
      int value;
      if ( !Int32.TryParse( GetValueStr( key_, default_ ), out value ) )
        throw new Exception( "Param value for '" + key_ + "' can't be parsed as 'int'." );
      return value;
    }

    public uint ParamUInt( string key_, string default_ = null )
    {
      uint value;
      if ( !UInt32.TryParse( GetValueStr( key_, default_ ), out value ) )
        throw new Exception( "Param value for '" + key_ + "' can't be parsed as 'uint'." );
      return value;
    }

    public short ParamShort( string key_, string default_ = null )
    {
      short value;
      if ( !Int16.TryParse( GetValueStr( key_, default_ ), out value ) )
        throw new Exception( "Param value for '" + key_ + "' can't be parsed as 'short'." );
      return value;
    }

    public ushort ParamUShort( string key_, string default_ = null )
    {
      ushort value;
      if ( !UInt16.TryParse( GetValueStr( key_, default_ ), out value ) )
        throw new Exception( "Param value for '" + key_ + "' can't be parsed as 'ushort'." );
      return value;
    }

    public System.Guid ParamGuid( string key_, string default_ = null )
    {
      System.Guid value;
      if ( !Guid.TryParse( GetValueStr( key_, default_ ), out value ) )
        throw new Exception( "Param value for '" + key_ + "' can't be parsed as 'Guid'." );
      return value;
    }

    public TEnum ParamEnum<TEnum>( string key_, string default_ = null )
    where TEnum : struct
    {
      TEnum value;
      // Matching ignores case, so "debug" and "Debug" give the same member. Enum.TryParse also
      // accepts numeric text, so "7" parses even when no member has that value.
      if ( !Enum.TryParse( GetValueStr( key_, default_ ), true, out value ) )
        throw new Exception( "Param value for '" + key_ + "' can't be parsed as '" + typeof( TEnum ).Name + "'." );
      return value;
    }
                        
  }
}
