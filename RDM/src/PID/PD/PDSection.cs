/*
 * Base type for every parameter-data section: a property bag that records which PIDDefinition it
 * belongs to and which command class it serves, and that can find its matching response section.
 * Clone carries both of these onto the copy.
 */
using System;
using Core;

using Metalama.Patterns.Memoization;

using RDM.PID;

namespace RDM.PID.PD
{
    [Serializable]
    public class PDSection : PropertyBag, ICustomCloneable
    {
        [Internal]
        [Core.Serializer.SerializerIgnore]
        public RDMCommandClass CommandClass;

        [Internal]
         public IProperty<PIDDefinition> PIDDefinitionProperty;

        [Internal]
        public PIDDefinition PIDDefinition
        {
            get => PIDDefinitionProperty.Value;
            set => PIDDefinitionProperty.Value = value;
        }

        [Internal]
        [Core.Serializer.SerializerIgnore]
        public ParameterId Pid => this.PIDDefinition.Pid;

        /// <summary>
        /// Memoized, so the first read fixes the result for this instance. For a SET section, it
        /// asks the definition for the section at SET's response class. Later changes to
        /// CommandClass or PIDDefinition are not reflected.
        /// </summary>
        [Internal]
        [Memoize]
        [Core.Serializer.SerializerIgnore]
        public PDSection? ResponseType => this.PIDDefinition.Get( CommandClassHelper.ToResponseClass( this.CommandClass ) );
        public PDSection() : base()
        {
            // PIDDefinition starts as null, so Pid and ResponseType can only be read after it is
            // assigned.
            PIDDefinitionProperty = AddCompileTimeProperty( "PIDDefinition", ( PIDDefinition ) null );
            this.PIDDefinitionProperty.AddAttribute( new Internal() );
        }
        public PDSection( IPropertyBag? prototype = null ) : base( prototype )
        {
            PIDDefinitionProperty = AddCompileTimeProperty( "PIDDefinition", ( PIDDefinition ) null );
            this.PIDDefinitionProperty.AddAttribute( new Internal() );
        }
        /// <summary>
        /// Throws unless a subclass overrides it, as CurveDescription.GetResponse does.
        /// </summary>
        public virtual SemanticDescription GetDescription() { throw new Exception( "GetDescription not implemented." ); }

        public override object Clone(Func<object, object, bool, object> cloner, object target, bool deepClone)
        {
            var newTarget = (PDSection?)base.Clone(cloner, target, deepClone);

            // Set after the base clone, so the copy reports the same Pid and command class as this
            // section.
            newTarget.PIDDefinition = this.PIDDefinition;
            newTarget.CommandClass = this.CommandClass;


            return newTarget;
        }
    }
}
