namespace NUnit.Extensions
{
	/// <summary>
	/// Describes the degree to which the name of a test fixture class 
	/// matches its type being tested.
	/// </summary>
	public enum TypeParameterMatch
	{
		/// <summary>
		/// Indicates that a test fixture for a type could not be tested
		/// </summary>
		NotFound = 0,
		/// <summary>
		/// Indicates that a test fixture exists for the type being tested
		/// </summary>
		Yes = 1,
		/// <summary>
		/// Indicates that a test fixture does not exist for the type being tested
		/// </summary>
		No = 2,
		/// <summary>
		/// Indicates that no test fixture is necessary for a static type being tested
		/// </summary>
		TypeBeingTestedIsStatic = 3,
		/// <summary>
		/// Indicates that a test fixture does not derive from GenericTestFixtureBase<>
		/// </summary>
		TestFixtureIsNotDerivedFromGenericTestFixtureBase = 4
	}
}
