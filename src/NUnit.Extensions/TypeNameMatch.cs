namespace NUnit.Extensions
{
	/// <summary>
	/// Describes the degree to which the name of a test fixture class 
	/// matches its type being tested.
	/// </summary>
	public enum TypeNameMatch
	{
		/// <summary>
		/// Indicates that a test fixture for a type could not be tested
		/// </summary>
		NotFound = -1,
		/// <summary>
		/// Indicates that the name of a test fixture class did not match its type being tested
		/// </summary>
		None = 0,
		/// <summary>
		/// Indicates that a test fixture matched its type being tested in some way,
		/// for example ignoring case
		/// </summary>
		Poor = 1,
		/// <summary>
		/// Members are ordered so a higher value means a closer name match. NotFound is -1, below
		/// None.
		/// </summary>
		Good = 2,
		/// <summary>
		/// Indicates that a test fixture is named after the type it is testing with
		/// the string "Test" appended
		/// </summary>
		Correct = 3,
	}
}
