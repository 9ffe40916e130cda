/*
 * Declares an empty MonoBehaviour with no fields or logic, so it can only serve as a marker
 * component that other code attaches and checks for.
 */
using BepInEx;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer;

public class TagTeamMark : MonoBehaviour
{
}
