/*
 * A named setting that pairs an on/off flag with a value of any type.
 */
namespace MediaIntegration.Application.Repositories
{
	public class Setting<T>
	{
		public string Name { get; set; }
		public bool Enabled { get; set; }
		public T Value { get; set; }
	}
}
