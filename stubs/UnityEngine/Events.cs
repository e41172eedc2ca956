// Stand-in for UnityEvent, which nothing here listens to.
namespace UnityEngine.Events;

public class UnityEvent { }
