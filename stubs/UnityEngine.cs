// Stand-in for the Unity engine, the host program that loads this library. It is not rebuilt:
// the sources name UnityEngine and UnityEngine.Events in their using lines and use nothing from
// them, so this file only declares those two empty namespaces.
namespace UnityEngine { }
namespace UnityEngine.Events { }
