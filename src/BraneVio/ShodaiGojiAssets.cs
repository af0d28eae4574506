/*
 * Builds a skinned creature visual and a looping walk clip from embedded resources, and drives the
 * walk. CreateVisual reads textures and a binary mesh file into a bone hierarchy and six skinned
 * renderers, and records every mesh, material and texture it creates on an AssetLifetime
 * component, which destroys them along with the visual. CreateHeavyWalkClip reads sampled bone
 * poses, layers procedural upper-body and tail motion on them, and turns the samples into legacy
 * Transform curves. PlayWalk attaches that clip to an Animation component and sets up
 * HeavyWalkMotion, which can slide the object forward while the animation plays. Both binary
 * readers reject any file whose signature or fixed counts differ.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace BraneVio
{
    public static class ShodaiGojiAssets
    {
        public const string Version = "1.4.1-narrow-head";
        /// <summary>
        /// Half of WalkCycleSeconds, so one cycle holds two steps.
        /// </summary>
        public const float WalkStepSeconds=5f;
        public const float WalkCycleSeconds=10f;
        /// <summary>
        /// The clip's stride over its cycle gives 2.4 / 10 = 0.24 m/s, the HeavyWalkMotion default;
        /// this value is 1.2 times that.
        /// </summary>
        public const float WalkSpeedMetersPerSecond=0.28800002f;

        /// <summary>
        /// Throws rather than returning null, so callers can put the result straight into a using
        /// block.
        /// </summary>
        private static Stream Resource(string name)
        {
            Stream s=typeof(ShodaiGojiAssets).Assembly.GetManifestResourceStream(name);
            if(s==null) throw new InvalidDataException("Missing embedded resource "+name);
            return s;
        }
        private static string Str(BinaryReader r)
        {
            // A length prefix outside 0..1024 is treated as corrupt data rather than being used to
            // allocate a large buffer.
            int n=r.ReadInt32();
            if(n<0 || n>1024) throw new InvalidDataException("Bad string");
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }
        /// <summary>
        /// Reads 16 floats in row-major order, so the fourth column holds the translation.
        /// </summary>
        private static Matrix4x4 Mat(BinaryReader r)
        {
            var m=new Matrix4x4();
            for(int row=0;row<4;row++) for(int col=0;col<4;col++) m[row,col]=r.ReadSingle();
            return m;
        }
        private static Texture2D Texture(string name,bool linear)
        {
            using(var s=Resource(name))
            using(var ms=new MemoryStream())
            {
                s.CopyTo(ms);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's size,
                // and mipmaps are created because the mipChain flag is true.
                var t=new Texture2D(2,2,TextureFormat.RGBA32,true,linear);
                t.name=name;
                // Passing false keeps the texture readable, which PackedNormal needs for
                // GetPixels.
                if(!ImageConversion.LoadImage(t,ms.ToArray(),false)) throw new InvalidDataException("PNG decode failed");
                t.wrapMode=TextureWrapMode.Repeat;
                t.anisoLevel=4;
                return t;
            }
        }
        /// <summary>
        /// Moves the normal map's X from red into alpha and keeps Y in green, with red and blue set
        /// to 1. Unity's normal unpacking multiplies red by alpha, so X still decodes correctly,
        /// and the map also works where only alpha and green are read.
        /// </summary>
        private static Texture2D PackedNormal()
        {
            var source=Texture("Charcoal_Normal.png",true);
            var pixels=source.GetPixels();
            for(int i=0;i<pixels.Length;i++)
                pixels[i]=new Color(1f,pixels[i].g,1f,pixels[i].r);
            source.SetPixels(pixels);
            // Rebuilds the mipmaps from the edited pixels and leaves the texture readable.
            source.Apply(true,false);
            return source;
        }
        /// <summary>
        /// Picks colour, smoothness and texture maps by submesh name; a name not listed here gets
        /// white with smoothness 0.15 and no textures.
        /// </summary>
        private static Material Material(string name,Texture2D albedo,Texture2D normal,Texture2D surface)
        {
            var shader=Shader.Find("Standard");
            if(shader==null) throw new InvalidOperationException("Unity Standard shader is unavailable");
            var m=new Material(shader);
            m.name=name;
            Color c=Color.white;
            float gloss=.15f;
            switch(name)
            {
                // Skin and Dorsal both tile their maps 12 times across the UVs, so the detail
                // textures repeat over the large body.
                case "Skin": m.mainTexture=albedo;
                    m.mainTextureScale=new Vector2(12,12);
                    m.SetTexture("_BumpMap",normal);
                    m.SetTextureScale("_BumpMap",new Vector2(12,12));
                    m.SetFloat("_BumpScale",.72f);m.EnableKeyword("_NORMALMAP");
                    m.SetTexture("_MetallicGlossMap",surface);
                    m.SetTextureScale("_MetallicGlossMap",new Vector2(12,12));
                    m.SetFloat("_GlossMapScale",1f);m.EnableKeyword("_METALLICGLOSSMAP");
                    break;
                case "Dorsal": c=new Color(.48f,.47f,.44f);
                    m.SetTexture("_BumpMap",normal);
                    m.SetTextureScale("_BumpMap",new Vector2(12,12));
                    m.SetFloat("_BumpScale",.42f);m.EnableKeyword("_NORMALMAP");
                    gloss=.14f;break;
                case "Ivory": c=new Color(.68f,.65f,.59f);gloss=.43f;break;
                case "Mouth": c=new Color(.11f,.065f,.055f);gloss=.17f;break;
                case "Eye": c=new Color(.66f,.64f,.60f);gloss=.69f;break;
                case "Pupil": c=new Color(.025f,.024f,.022f);gloss=.78f;break;
            }
            // Runs after the switch, so every material is non-metallic and m.color overrides the
            // default white set for Skin.
            m.color=c;m.SetFloat("_Metallic",0f);m.SetFloat("_Glossiness",gloss);
            if(name=="Skin")
            {
                // A faint emission lifts the darkest parts of the skin slightly.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor",new Color(.025f,.024f,.022f));
            }
            return m;
        }
        /// <summary>
        /// The root stays inactive while the hierarchy is built and is activated only once it is
        /// complete. On any failure the partly built root and the assets made so far are destroyed
        /// and the exception is rethrown.
        /// </summary>
        public static GameObject CreateVisual(Transform parent=null)
        {
            // Starting inactive means no component on the hierarchy is enabled or updated until
            // the whole build has succeeded.
            var root=new GameObject("BraneVio_Visual");
            root.SetActive(false);
            AssetLifetime life=null;
            try
            {
            root.transform.SetParent(parent,false);
            life=root.AddComponent<AssetLifetime>();
            // The arrays are filled one entry at a time, so if a later load throws, the catch
            // block still destroys the textures created so far.
            life.Textures=new Texture2D[3];
            var albedo=life.Textures[0]=Texture("Charcoal_Albedo.png",false);
            var normal=life.Textures[1]=PackedNormal();
            var surface=life.Textures[2]=Texture("Scale_Surface.png",true);
            using(var raw=Resource("BraneVio.tabsmesh"))
            using(var r=new BinaryReader(raw))
            {
                if(Encoding.ASCII.GetString(r.ReadBytes(8))!="TABSG541") throw new InvalidDataException("Wrong mesh signature");
                int bones=r.ReadInt32(),submeshes=r.ReadInt32();
                // The counts are fixed; a mesh file with any other bone or submesh count is
                // rejected.
                if(bones!=29 || submeshes!=6) throw new InvalidDataException("Unexpected mesh schema");
                Transform[] transforms=new Transform[bones];
                Matrix4x4[] bind=new Matrix4x4[bones];
                for(int i=0;i<bones;i++)
                {
                    // Each bone record holds a name, a parent index, a local rest matrix and a
                    // bind pose. A parent index must point to an earlier bone, because only bones
                    // already read are in the array.
                    string name=Str(r);int parentIndex=r.ReadInt32();Matrix4x4 restMatrix=Mat(r);bind[i]=Mat(r);
                    var t=new GameObject(name).transform;
                    // A negative parent index attaches the bone directly under the visual root.
                    t.SetParent(parentIndex<0?root.transform:transforms[parentIndex],false);
                    t.localPosition=restMatrix.GetColumn(3);
                    // Scale is forced to one because only translation and rotation are taken from
                    // the rest matrix.
                    t.localRotation=restMatrix.rotation;
                    t.localScale=Vector3.one;
                    transforms[i]=t;
                }
                life.Meshes=new Mesh[submeshes];
                life.Materials=new Material[submeshes];
                for(int sm=0;sm<submeshes;sm++)
                {
                    string name=Str(r);int vertexCount=r.ReadInt32();
                    if(vertexCount<1 || vertexCount>2000000) throw new InvalidDataException("Invalid vertex count");
                    var vertices=new Vector3[vertexCount];var normals=new Vector3[vertexCount];var uv=new Vector2[vertexCount];
                    // The index list is just 0..n-1, so each run of three consecutive vertices in
                    // the file forms one triangle.
                    var weights=new BoneWeight[vertexCount];var tris=new int[vertexCount];
                    for(int i=0;i<vertexCount;i++)
                    {
                        vertices[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
                        normals[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
                        uv[i]=new Vector2(r.ReadSingle(),r.ReadSingle());
                        var w=new BoneWeight();
                        w.boneIndex0=r.ReadInt32();w.boneIndex1=r.ReadInt32();w.boneIndex2=r.ReadInt32();w.boneIndex3=r.ReadInt32();
                        w.weight0=r.ReadSingle();w.weight1=r.ReadSingle();w.weight2=r.ReadSingle();w.weight3=r.ReadSingle();
                        weights[i]=w;tris[i]=i;
                    }
                    // 32-bit indices let a submesh pass the 65535-vertex limit of 16-bit indices;
                    // the count check allows up to 2,000,000.
                    var mesh=new Mesh();mesh.name=name;mesh.indexFormat=IndexFormat.UInt32;mesh.vertices=vertices;mesh.normals=normals;mesh.uv=uv;
                    // Tangents are recalculated because the file holds no tangents and the normal
                    // map needs them. Every submesh shares the same bind poses and bone list.
                    mesh.triangles=tris;mesh.boneWeights=weights;mesh.bindposes=bind;mesh.RecalculateTangents();mesh.RecalculateBounds();
                    var go=new GameObject(name);go.transform.SetParent(root.transform,false);
                    var smr=go.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh=mesh;smr.bones=transforms;smr.rootBone=transforms[0];
                    // Fixed local bounds stand in for bounds computed from the animated pose. With
                    // updateWhenOffscreen off, culling uses only this box.
                    smr.localBounds=new Bounds(new Vector3(0,3,-1.5f),new Vector3(6,8,12));
                    smr.updateWhenOffscreen=false;
                    // Material selection uses the submesh name, so the names in the mesh file must
                    // match the cases in Material.
                    var mat=Material(name,albedo,normal,surface);smr.sharedMaterial=mat;
                    life.Meshes[sm]=mesh;life.Materials[sm]=mat;
                }
                // Any bytes left over after the last submesh mean the file does not match the
                // expected layout.
                if(r.BaseStream.Position!=r.BaseStream.Length) throw new InvalidDataException("Trailing mesh data");
            }
            var breath=new GameObject("AtomicBreathOrigin").transform;
            // Parenting the marker to the head bone makes it follow the head during animation.
            breath.SetParent(root.transform.Find("Root/Pelvis/Spine/Chest/Neck/Head"),false);
            // The position is set in world space after parenting, so the marker sits at that point
            // in root space whatever the head's current pose is.
            breath.position=root.transform.TransformPoint(new Vector3(0f,5.65f,1.16f));
            breath.rotation=root.transform.rotation;
            root.SetActive(true);
            return root;
            }
            // The root was never active, so the lifetime gets no OnDestroy of its own.
            catch{if(life!=null) life.OnDestroy();UnityEngine.Object.Destroy(root);throw;}
        }

        /// <summary>
        /// Expects 29 bones and 241 frames covering a 10-second cycle. With dt = 10 / 240, about
        /// 0.0417 s, the last frame lands exactly at 10 s, so frame 240 duplicates frame 0 and the
        /// loop closes.
        /// </summary>
        public static AnimationClip CreateHeavyWalkClip()
        {
            using(var raw=Resource("HeavyWalk_5sPerStep.walkanim"))
            using(var r=new BinaryReader(raw))
            {
                if(Encoding.ASCII.GetString(r.ReadBytes(8))!="G54WALK1") throw new InvalidDataException("Invalid walk clip signature");
                int bones=r.ReadInt32(), frames=r.ReadInt32();
                float cycle=r.ReadSingle(), stride=r.ReadSingle();
                if(bones!=29 || frames!=241 || Math.Abs(cycle-WalkCycleSeconds)>.001f || Math.Abs(stride-2.4f)>.001f)
                    throw new InvalidDataException("Invalid walk metadata");
                var paths=new string[bones];
                for(int i=0;i<bones;i++) paths[i]=Str(r);
                // Samples are stored frame by frame in the file but indexed here as bone, channel,
                // frame. The seven channels are local position x, y, z and local rotation x, y, z,
                // w, matching the components array below.
                var samples=new float[bones,7,frames];
                for(int f=0;f<frames;f++)
                    for(int b=0;b<bones;b++)
                        for(int c=0;c<7;c++) samples[b,c,f]=r.ReadSingle();
                // Upper-body motion is added before the tail is amplified; the tail code only
                // reads tail bones, so the two passes do not interact.
                AddUpperBodyMotion(paths,samples,frames);
                AmplifyTailSway(paths,samples,frames);
                
                var clip=new AnimationClip();
                // A legacy clip is needed because PlayWalk plays it through the Animation
                // component.
                clip.name="Walk_Heavy_5sPerStep_InPlace";clip.legacy=true;
                clip.frameRate=24f;clip.wrapMode=WrapMode.Loop;
                string[] components={"localPosition.x","localPosition.y","localPosition.z","localRotation.x","localRotation.y","localRotation.z","localRotation.w"};
                float dt=cycle/(frames-1);
                for(int b=0;b<bones;b++)
                {
                    for(int c=0;c<7;c++)
                    {
                        var keys=new Keyframe[frames];
                        for(int f=0;f<frames;f++)
                        {
                            float v=samples[b,c,f];
                            // Tangents are one-sided finite differences. The first frame's
                            // in-tangent and the last frame's out-tangent are zero, so the curve
                            // flattens at the loop seam.
                            float inT=f>0?(v-samples[b,c,f-1])/dt:0f;
                            float outT=f<frames-1?(samples[b,c,f+1]-v)/dt:0f;
                            keys[f]=new Keyframe(f*dt,v,inT,outT);
                        }
                        var curve=new AnimationCurve(keys);
                        curve.preWrapMode=WrapMode.Loop;curve.postWrapMode=WrapMode.Loop;
                        clip.SetCurve(paths[b],typeof(Transform),components[c],curve);
                    }
                }
                // Called after all curves are set, this flips quaternion keys where needed so
                // interpolation takes the short path between neighbouring frames.
                clip.EnsureQuaternionContinuity();
                return clip;
            }
        }

        private static void AddUpperBodyMotion(string[] paths,float[,,] samples,int frameCount)
        {
            for(int bone=0;bone<paths.Length;bone++)
            {
                string name=paths[bone].Substring(paths[bone].LastIndexOf('/')+1);
                for(int frame=0;frame<frameCount;frame++)
                {
                    // Taking the frame modulo 240 gives frame 240 the same phase as frame 0, so
                    // the added motion keeps the loop seamless.
                    float phase=2f*Mathf.PI*(frame%(frameCount-1))/(frameCount-1);
                    Vector3 offset=UpperBodyOffset(name,phase);
                    if(offset==Vector3.zero) continue;
                    var original=new Quaternion(samples[bone,3,frame],samples[bone,4,frame],
                        samples[bone,5,frame],samples[bone,6,frame]);
                    // Multiplying on the right applies the Euler offset, in degrees, in the bone's
                    // own local frame after its sampled rotation.
                    original*=Quaternion.Euler(offset);
                    samples[bone,3,frame]=original.x;samples[bone,4,frame]=original.y;
                    samples[bone,5,frame]=original.z;samples[bone,6,frame]=original.w;
                }
            }
        }

        private static Vector3 UpperBodyOffset(string name,float phase)
        {
            // Any name not ending in ".L" gets side -1, so left and right limbs swing in opposite
            // directions.
            float side=name.EndsWith(".L",StringComparison.Ordinal)?1f:-1f;
            if(name.StartsWith("UpperArm.",StringComparison.Ordinal))
                return new Vector3(side*7f*Mathf.Sin(phase-.7f),0f,side*2f*Mathf.Sin(phase-1.1f));
            if(name.StartsWith("Forearm.",StringComparison.Ordinal))
                return new Vector3(side*4f*Mathf.Sin(phase-1.1f),0f,0f);
            if(name.StartsWith("Hand.",StringComparison.Ordinal))
                return new Vector3(side*3f*Mathf.Sin(phase-1.45f),side*2f*Mathf.Sin(phase-1.45f),0f);
            // Terms in 2*phase repeat twice per cycle, once for each step, while terms in phase
            // repeat once per full stride.
            if(name=="Spine") return new Vector3(1.4f*Mathf.Sin(2*phase-.45f),2.5f*Mathf.Sin(phase),2f*Mathf.Cos(phase-.2f));
            if(name=="Chest") return new Vector3(1.8f*Mathf.Sin(2*phase-.7f),3.5f*Mathf.Sin(phase-.45f),-1.2f*Mathf.Cos(phase-.3f));
            if(name=="Neck") return new Vector3(-1.3f*Mathf.Sin(2*phase-.8f),-2.5f*Mathf.Sin(phase-.4f),0f);
            return Vector3.zero;
        }

        private static void AmplifyTailSway(string[] paths,float[,,] samples,int frameCount)
        {
            // Copies only the 240 distinct frames first, because the loop below overwrites samples
            // that later frames still need to read.
            int sourceFrames=frameCount-1;
            for(int bone=0;bone<paths.Length;bone++)
            {
                string name=paths[bone].Substring(paths[bone].LastIndexOf('/')+1);
                int segment;
                if(!name.StartsWith("Tail.",StringComparison.Ordinal) ||
                   !int.TryParse(name.Substring(5),out segment)) continue;
                var source=new Quaternion[sourceFrames];
                for(int frame=0;frame<sourceFrames;frame++)
                    source[frame]=new Quaternion(samples[bone,3,frame],samples[bone,4,frame],
                        samples[bone,5,frame],samples[bone,6,frame]);
                // For example, Tail.1 gets 1.305 and Tail.10 gets 1.8, so segments further along
                // swing more.
                float strength=1.25f+segment*.055f;
                for(int frame=0;frame<frameCount;frame++)
                {
                    int sourceFrame=frame%sourceFrames;
                    // The reference is the pose half a cycle away (120 frames). A slerp past t = 1
                    // from that opposite pose pushes each frame further out and widens the
                    // side-to-side sway.
                    var reference=source[(sourceFrame+sourceFrames/2)%sourceFrames];
                    var amplified=Quaternion.SlerpUnclamped(reference,source[sourceFrame],strength);
                    samples[bone,3,frame]=amplified.x;samples[bone,4,frame]=amplified.y;
                    samples[bone,5,frame]=amplified.z;samples[bone,6,frame]=amplified.w;
                }
            }
        }

        /// <summary>
        /// If the clip is already on the Animation component it is reused, and only a newly built
        /// clip is handed to HeavyWalkMotion for destruction.
        /// </summary>
        public static Animation PlayWalk(GameObject visual,bool moveForward=false)
        {
            if(visual==null) throw new ArgumentNullException("visual");
            var anim=visual.GetComponent<Animation>();
            if(anim==null) anim=visual.AddComponent<Animation>();
            AnimationClip walkClip=null;
            if(anim.GetClip("Walk_Heavy_5sPerStep_InPlace")==null)
            {
                walkClip=CreateHeavyWalkClip();
                anim.AddClip(walkClip,"Walk_Heavy_5sPerStep_InPlace");
            }
            // AlwaysAnimate keeps the walk running while the renderer is culled, which matters
            // because the renderers use fixed bounds.
            anim.playAutomatically=false;anim.cullingType=AnimationCullingType.AlwaysAnimate;
            anim.wrapMode=WrapMode.Loop;
            anim["Walk_Heavy_5sPerStep_InPlace"].speed=1f;
            anim.Play("Walk_Heavy_5sPerStep_InPlace");
            var motion=visual.GetComponent<HeavyWalkMotion>();
            if(motion==null) motion=visual.AddComponent<HeavyWalkMotion>();
            if(walkClip!=null) motion.OwnClip(walkClip);
            motion.MoveForward=moveForward;motion.Speed=WalkSpeedMetersPerSecond;
            return anim;
        }
        public static void StopWalk(GameObject visual)
        {
            if(visual==null) return;
            var anim=visual.GetComponent<Animation>();
            if(anim!=null) anim.Stop();
            var motion=visual.GetComponent<HeavyWalkMotion>();
            if(motion!=null) motion.MoveForward=false;
        }
    }

    /// <summary>
    /// Moves the object while its Animation is playing, because the clip itself stays in place.
    /// </summary>
    public sealed class HeavyWalkMotion : MonoBehaviour
    {
        public float Speed=.24f;
        private AnimationClip ownedClip;
        public bool MoveForward;
        public void OwnClip(AnimationClip clip){ownedClip=clip;}
        private void LateUpdate()
        {
            var anim=GetComponent<Animation>();
            // Movement runs in LateUpdate along local forward, scaled by local Y scale. At Speed
            // 0.288 and a Y scale of 2, the object moves 0.576 m per second.
            if(MoveForward && anim!=null && anim.isPlaying)
            {transform.localPosition+=
                transform.localRotation*Vector3.forward*(Speed*transform.localScale.y*Time.deltaTime);}
        }
        /// <summary>
        /// Destroys only a clip that was handed over through OwnClip, so a clip added elsewhere is
        /// left alone.
        /// </summary>
        private void OnDestroy(){if(ownedClip!=null) UnityEngine.Object.Destroy(ownedClip);}
    }

    /// <summary>
    /// Owns the meshes, materials and textures that CreateVisual creates, so they are destroyed
    /// along with the visual.
    /// </summary>
    public sealed class AssetLifetime : MonoBehaviour
    {
        public Mesh[] Meshes;
        public Material[] Materials;
        public Texture2D[] Textures;
        /// <summary>
        /// Internal rather than private so CreateVisual can call it directly when building fails.
        /// Entries are tested with Unity's bool conversion, so missing or already destroyed objects
        /// are skipped.
        /// </summary>
        internal void OnDestroy()
        {
            if(Meshes!=null) foreach(var m in Meshes) if(m) UnityEngine.Object.Destroy(m);
            if(Materials!=null) foreach(var m in Materials) if(m) UnityEngine.Object.Destroy(m);
            if(Textures!=null) foreach(var t in Textures) if(t) UnityEngine.Object.Destroy(t);
        }
    }
}
