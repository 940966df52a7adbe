/*
 * Holds one instance per concrete TDbClass. OpenInstance builds it through that type's non-public
 * (string) constructor and stores it in a static field, and Instance hands it out afterwards.
 * CloseInstance drops the reference so OpenInstance can run again, and the static fields are
 * separate for each closed generic type.
 */
using System;
using System.Reflection;

namespace prineTia.Framework
{
    public class ConfigDbBase<TDbClass>
    {
        //========================
        // Public interface
        //========================
        //First method that should be called
        public static TDbClass OpenInstance( string dbPath_ )
        {
            // The lock makes the check and the creation one step, so a second OpenInstance throws
            // while an instance is held.
            lock( SyncRoot )
            {
                Type type = typeof( TDbClass );
                if( s_instance != null ) throw new Exception( type.Name + " instance already created" );

                ConstructorInfo constructor = type.GetConstructor( 
                    BindingFlags.NonPublic | BindingFlags.Instance, null,
                    new Type[] { typeof( string ) }, null );

                if( constructor == null ) throw new Exception( "Constructor " + type.Name + "(string dbPath_) not found" );
                // Exceptions from the constructor arrive wrapped in TargetInvocationException and
                // leave s_instance unset.
                s_instance = (TDbClass)constructor.Invoke( new object[] { dbPath_ } );

                return s_instance;
            }
        }

        //Call to free the reference
        public static void CloseInstance()
        {
            // Only the stored reference is cleared; callers still holding the object can keep
            // using it.
            if( s_instance != null ) s_instance = default( TDbClass );
        }


        //========================
        // Member Interface
        //========================
        private static object SyncRoot = new Object();
        /// <summary>
        /// Throws until OpenInstance succeeds, and again after CloseInstance.
        /// </summary>
        public static TDbClass Instance
        {
            get
            {
                //-- Thread Safe + Optimized
                lock( SyncRoot )
                {
                    if( s_instance == null )
                        throw new Exception( "Must call OpenInstance() first" );

                    return s_instance;
                }
            }
        }
        private static TDbClass s_instance;
    }
}
