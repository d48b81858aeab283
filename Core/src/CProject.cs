/*
 * Project object with one bool IsActive, stored in a compile-time property named IsActive that
 * starts false.
 */
using Core.Misc;

namespace Core;

public class CProject : CObject
{
	public bool IsActive
	{
		get => IsActiveProperty.Value;
		set => IsActiveProperty.Value = value;
	}
	[Internal]
	public IProperty<bool> IsActiveProperty = null!;

	public CProject(string? name = null)
		: base(name)
	{
		IsActiveProperty = AddCompileTimeProperty(nameof(IsActive), false);
	}
}
