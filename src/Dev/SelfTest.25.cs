using UnityEngine;

namespace FeelGood.Dev;

public partial class SelfTest : MonoBehaviour
{
}
