/*
 * Wraps an unlit cube with no collider and no shadows as a studio object with a colour that can be
 * changed and saved. The constructor builds the cube and its own material. Save and Load add the
 * RGB colour to the base object data.
 */
using UnityEngine;

namespace ThumbnailStudio
{
    public class BackdropObject : StudioObject
    {
        private readonly GameObject _go;
        private readonly Material _mat;

        public override GameObject Go => _go;
        public override bool CanFreeze => false;
        public Color Color { get; private set; }

        public BackdropObject(string name, Color color, Vector3 size)
        {
            Kind = ObjKind.Backdrop;
            SpawnType = ThumbnailStudio.SpawnType.Backdrop;
            Name = name;
            Prefab = name;

            _go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _go.name = "TS Backdrop " + name;
            // Destroying the collider leaves the cube with no physics contacts or raycast hits.
            // Unity carries out the destroy at the end of the frame.
            Object.Destroy(_go.GetComponent<Collider>());
            _mat = Util.MakeUnlitMaterial(color);
            var mr = _go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _go.transform.localScale = size;
            SetColor(color);

            // The backdrop starts frozen and stays that way, because SetFrozen does nothing and
            // CanFreeze is false.
            Frozen = true;
        }

        public void SetColor(Color c)
        {
            Color = c;
            Util.SetMaterialColor(_mat, c);
        }

        public override Vector3 Position => _go.transform.position;
        public override Quaternion Rotation => _go.transform.rotation;
        public override void MoveTo(Vector3 pos, Quaternion rot) => _go.transform.SetPositionAndRotation(pos, rot);
        public override void SetFrozen(bool frozen) { }
        public override Bounds GetBounds() => _go.GetComponent<Renderer>().bounds;

        public override ObjData Save()
        {
            var d = base.Save();
            // Only RGB is stored. Alpha is dropped, and Load rebuilds the colour with the
            // three-argument constructor, so alpha comes back as 1.
            d.color = new[] { Color.r, Color.g, Color.b };
            return d;
        }

        public override void Load(ObjData d)
        {
            // A null colour array keeps whatever colour was set before.
            if (d.color != null) SetColor(new Color(d.color[0], d.color[1], d.color[2]));
            base.Load(d);
        }
    }
}
