using System.Runtime.CompilerServices;

// The host (the frame loop, the scenes built in code) and the tests reach the stand-in's internal hooks.
[assembly: InternalsVisibleTo("GodotHost")]
[assembly: InternalsVisibleTo("Elderfalls.Tests")]
