// Stands in for the AForge.NET library: UIManager imports its namespace and uses nothing from it.
namespace AForge { }
