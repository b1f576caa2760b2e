/*
 * Gives each enemy a public field holding a DynamicTextData reference.
 */
using UnityEngine;
public class Enemy : MonoBehaviour
{
    public DynamicTextData textData;
}
