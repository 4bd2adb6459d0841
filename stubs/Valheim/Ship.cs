// Stand-in for the game's Ship and Vagon: a boat and a cart, known by their type.
using UnityEngine;

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}
