/*
 * Progress sink backed by properties: Report stores each value in Value, so observers of
 * ValueProperty see every report, while IsActive is left for the caller to set.
 */
using System;

namespace Core.Misc
{
	public class TaskProgress : PropertyBag, IProgress<float>
	{
		[Internal]
		public IProperty<bool> IsActiveProperty;

		[Internal]
		public IProperty<float> ValueProperty;

		public bool IsActive
		{
			get
				=> IsActiveProperty.Value;
			set
				=> IsActiveProperty.Value = value;
		}

		public float Value
		{
			get
				=> (float)ValueProperty.Value;
			set
				=> ValueProperty.Value = value;
		}

		public TaskProgress()
		{
			IsActiveProperty = AddCompileTimeProperty<bool>("IsActive", false);
			ValueProperty = AddCompileTimeProperty<float>("Value", 0f);
		}

		public void Report(float value)
		{
			Value = value;
		}
	}
}
