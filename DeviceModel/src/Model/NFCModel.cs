/*
 * Holds the root list of universes, which is marked as an aggregate, and creates new named
 * universes into it.
 */
namespace DeviceModel.Model;

using Core;
using Core.Misc.DynamicData;
using Core.Serializer;
using System.Collections.Immutable;
using System.Net.NetworkInformation;

public class	NFCModel : CObject
{
	[Internal]
	public	IProperty<CSourceList<Universe>> UniversesProperty;

	[Aggregate]
	public	CSourceList<Universe>	Universes
	{
		get => UniversesProperty.Value;
		set => UniversesProperty.Value = value;
	}

	public	NFCModel() : base(nameof(NFCModel))
	{
        UniversesProperty = AddCompileTimeProperty(nameof(Universes), new CSourceList<Universe>());
        UniversesProperty.AddAttribute(new Aggregate());
    }

	public void AddNewUniverse(string name)
	{
		// The name is passed as the single constructor argument for Universe.
		Universes.Add(Create<Universe>(new object[] { name }));
	}
}
