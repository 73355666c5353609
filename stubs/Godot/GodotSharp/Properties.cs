using System.Runtime.CompilerServices;

// The host (scenes, frame loop) and the tests drive the stand-in engine through its internal members.
[assembly: InternalsVisibleTo("GodotHost")]
[assembly: InternalsVisibleTo("Elderfalls.Tests")]
