/*
 * Gives the name of the assembly that holds it, so logging it shows the dependency loaded.
 */
namespace lanvoRo.Component.Tests
{
    public static class Dependency
    {
        public static string Name
        {
            get { return typeof(Dependency).Assembly.GetName().Name; }
        }
    }
}
