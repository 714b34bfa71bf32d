using System;

namespace AgentCommon
{
	/// <summary>
	/// Fields that are marked with this will be ignored during .Except(),  .Intersect(), and  .Equals() operations.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class IgnoreEqualityAttribute : Attribute
	{
	}
}
