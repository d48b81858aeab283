/*
 * Serialises section values onto a NetworkWriter by dispatching on each value's runtime type.
 * PropertyBag values are written property by property in ForEach order, and enums as their
 * underlying integer; both do this by recursing into WriteObject.
 */
using System;

using Core;
using Core.Ext;
using Core.Net.Misc;

namespace RDM.PID.PD
{
    /// <summary>
    /// Writes parameter data values to the data stream.
    /// </summary>
    public class PDWriter : IDisposable
    {
        NetworkWriter w;
        bool _LeaveOpen;
        public PDWriter( NetworkWriter w, bool leaveOpen = false )
        {
            this.w = w;
            _LeaveOpen = leaveOpen;
        }

        /// <summary>
        /// Writes a array in a binary format.
        /// </summary>
        public void Write( Array a )
        {
            // Each element goes through WriteObject, so an array is written as its elements back
            // to back.
            foreach ( object i in a ) WriteObject( i );
        }

        /// <summary>
        /// Null matches no branch, and v.GetType() then throws a NullReferenceException; any other
        /// type not listed ends in the generic Exception.
        /// </summary>
        public void WriteObject( object v )
        {
            if ( v is bool b ) { w.Write( b ); return; }
            if ( v is byte b2 ) { w.Write( b2 ); return; }
            if ( v is ushort s2 ) { w.Write( s2 ); return; }
            if ( v is uint u ) { w.Write( u ); return; }
            if ( v is short s ) { w.Write( s ); return; }
            if ( v is int i ) { w.Write( i ); return; }

            if ( v is string s3 ) { w.Write( s3 ); return; }
            if ( v is byte[] ba ) { w.Write( ba ); return; }
            if ( v is ByteData bd ) { w.Write( bd ); return; }
            if ( v is Enum e ) { Write( e ); return; }
            if ( v is PropertyBag pb ) { Write( pb ); return; }

            throw new Exception( "NetworkWrite:WriteDynamic: Type " + v.GetType().Name + " not supported." );
        }

        public void Write( PropertyBag o )
        {
            o.ForEach( p => this.WriteObject( p.Value! ) );
        }

        /// <summary>
        /// For example, a value of an enum whose underlying type is ushort is converted to a boxed
        /// ushort and written by the ushort branch, while an enum based on long reaches the throw.
        /// </summary>
        public void Write( Enum enumValue )
        {
            Type t = Enum.GetUnderlyingType( enumValue.GetType() );
            this.WriteObject( Convert.ChangeType( enumValue, t ) );
        }

        public void Dispose()
        {
            // The NetworkWriter is disposed only when leaveOpen was false at construction; the
            // null-conditional call skips a null writer.
            if ( !_LeaveOpen ) this.w?.Dispose();
        }
    }
}
