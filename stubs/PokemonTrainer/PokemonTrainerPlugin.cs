// Stand-in for Garterio's Pokemon Trainer mod (com.Garterio.PokemonTrainer), which can't be had here: a plugin of its own
// dll that adds the trainer body and its display, whose model has six skins, one per trainer, each showing only its mesh.
using System.Linq;
using BepInEx;
using R2API;
using RoR2;
using UnityEngine;

namespace PokemonTrainer
{
    [BepInPlugin("com.Garterio.PokemonTrainer", "PokemonTrainer", "1.0.0")]
    public class PokemonTrainerPlugin : BaseUnityPlugin
    {
        static readonly string[] Trainers = { "Ash", "Red", "Misty", "May", "Dawn", "Veteran" };
        static readonly string[] Meshes = { "ashBody", "redBody", "mistyBody", "mayBody", "dawnbody", "veteranBody" };

        void Awake()
        {
            var body = BodyCatalog.FindBodyPrefab("PokemonTrainerBody");
            var model = body.GetComponent<ModelLocator>().modelTransform;
            var meshes = Meshes.Select((n, i) =>
            {
                var part = new GameObject(n);
                part.transform.SetParent(model, false);
                part.SetActive(i == 0);
                return part.AddComponent<SkinnedMeshRenderer>();
            }).ToArray();
            model.GetComponent<ModelSkinController>().skins = Trainers.Select((t, i) =>
            {
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "skin" + t;
                skin.nameToken = "GARTERIO_TRAINER_SKIN_" + t.ToUpperInvariant();
                LanguageAPI.Add(skin.nameToken, t);
                skin.rootObject = model.gameObject;
                skin.rendererInfos = new[] { new CharacterModel.RendererInfo { renderer = meshes[i] } };
                skin.gameObjectActivations = meshes.Select(m => new SkinDef.GameObjectActivation { gameObject = m.gameObject, shouldActivate = m == meshes[i] }).ToArray();
                return skin;
            }).ToArray();

            // The display holds a copy of the model, beside the body under the game's prefabs.
            var display = new GameObject("PokemonTrainerDisplay");
            display.transform.SetParent(body.transform.parent, false);
            Instantiate(model.gameObject, display.transform).name = model.name;
        }
    }
}
