// Stand-in for Jotunn's icon renderer (Jotunn.Managers.RenderManager): nothing is drawn, so a
// render gives a blank sprite of the requested size (missing art is a blank placeholder).
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public class RenderRequest
        {
            public GameObject Target;
            public Quaternion Rotation = Quaternion.identity;
            public int Width = 128;
            public int Height = 128;
            public float ParticleSimulationTime;
            public bool UseCache;

            public RenderRequest(GameObject target) { Target = target; }
        }

        public Sprite Render(RenderRequest renderRequest)
        {
            var tex = new Texture2D(renderRequest.Width, renderRequest.Height) { name = renderRequest.Target.name };
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            sprite.name = renderRequest.Target.name;
            return sprite;
        }
    }
}
