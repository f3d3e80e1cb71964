/*
 * Marker attribute for classes only; it carries no data or behaviour.
 */
using System;

namespace NUnit.Extensions
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class TestFixtureForStaticClassAttribute : Attribute
	{
	}
}
