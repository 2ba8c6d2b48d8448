/*
 * Computes sun and moon directions, light color and lighting factors from a tilt angle, date and
 * time of day, then regenerates six skybox face textures from a template skybox material.
 * SetAstronomic must run first: it fills ToSun, ToMoon, Bright and Diffuse, which calcSideTex
 * copies into a Burst job. calculateSkyBox loads the template once, builds a new target texture
 * for each face and assigns it to the active RenderSettings skybox. The job recolors each pixel by
 * its view direction, adding a ground gradient, a red horizon strip and sun and moon halos.
 * Directions are computed with z up and converted to Unity's y-up axes at the end of
 * SetAstronomic.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;
using Unity.Jobs;
using Unity.Burst;
using Unity.Collections;
using aux;

namespace weather
{
    public class Sun
    {
        public Vector3 ToLight;   //From-To Viewer to Light
        public Vector3 ToSun;     //From-To Viewer to Sun
        public Vector3 ToMoon;    //From-To Viewer to Moon
        public Vector3 FromLight; //From-To Light to Viewer
        public Color Color;       //Sun light color
        /// <summary>
        /// Lighting factors derived from Bright in SetAstronomic; Bright ends roughly in [0, 1]
        /// after the final remap.
        /// </summary>
        public float Ambient { get; private set; }
        public float Diffuse { get; private set; }
        public float Specular { get; private set; }
        public float Bright { get; private set; }

        private float moonPhase;
        /// <summary>
        /// Template material loaded once from Resources; its face textures are the source pixels
        /// for every regeneration.
        /// </summary>
        private Material initialSkybox;
        /// <summary>
        /// Set after the first calcSkyBox so the face table setup and the Resources load run once;
        /// later calls destroy the previous generated textures instead.
        /// </summary>
        private bool isSkyboxLoaded;
        private bool isSolidColor;

        /// <summary>
        /// One entry per cube face, in the order validateSideTex assigns; the entries stay null
        /// until validateSideTex fills them.
        /// </summary>
        private SideTexture[] sideTex = new SideTexture[6];

        public bool bCalcGradient = true;
        public bool bCalcSunHalo = true;
        public bool bCalcMoonHalo = true;

        /// <summary>
        /// Number of parallel batches; each handles height / jobsCount rows, so a 512-row face
        /// gives 32 rows per batch, and rows past jobsCount * (height / jobsCount) keep their
        /// copied source color.
        /// </summary>
        private int jobsCount = 16;

        private Color solidColor = Color.white;

        /// <summary>
        /// Per-face data: normal points from the cube center to the face, tangent and binormal step
        /// across its columns and rows, initTex is the template source and finalTex the generated
        /// result.
        /// </summary>
        public class SideTexture
        {
            public Vector3 normal;
            public Vector3 tangent;
            public Vector3 binormal;
            public string textureName;
            public Texture2D initTex;
            public Texture2D finalTex;
        }

        /// <summary>
        /// Returns a unit direction in a z-up frame for a body at hour angle tm in radians, tilted
        /// by the angle whose cosine and sine SetAstronomic passes in, then rotated about z by
        /// -rotation degrees.
        /// </summary>
        private static UnityEngine.Vector3 calculateDirection(float cos_alpha, float sin_alpha, int month, int day, float tm, float rotation)
        {
            const float sun_max_trajectory_inclination_angle = 0.39269908f; //22.5 degree

            // The day estimate is shifted by 110 and read as degrees; month 3, day 1 gives -20
            // degrees, about -0.349 rad, with sine -0.342.
            float declin = ((month * 30 + (day - 1)) - 110) * 0.017453292f; //PI/180
            float sin_day = Mathf.Sin(declin);

            float cos_tm = Mathf.Cos(tm);
            float sin_tm = Mathf.Sin(tm);

            // Scales the 22.5-degree maximum tilt by that sine; the example gives sin(0.3927 *
            // -0.342) ≈ -0.134.
            float aux1 = Mathf.Sin(sun_max_trajectory_inclination_angle * sin_day);

            Vector3 res = new Vector3();
            res.x = sin_tm;
            res.y = -(cos_tm * cos_alpha + aux1 * sin_alpha);
            res.z = aux1 * cos_alpha - cos_tm * sin_alpha;

            //respect North
            rotation *= -0.017453292f; //PI/180

            // Rotates x and y only, leaving z, the up axis of this frame, unchanged.
            float cosa = Mathf.Cos(rotation);
            float sina = Mathf.Sin(rotation);

            float rx = res.x;
            float ry = res.y;
            res.x = rx * cosa - ry * sina;
            res.y = rx * sina + ry * cosa;

            res.Normalize();
            return res;
        }

        /// <summary>
        /// Sets every public direction, the light Color and the lighting factors, and must run
        /// before calculateSkyBox because the job reads ToSun, ToMoon, Bright and Diffuse;
        /// TimeOfDay is in hours.
        /// </summary>
        public void SetAstronomic(int Declin, int Month, int Day, float TimeOfDay, float Rotation)
        {
            // Declin 90 gives m = 0, so cos_alpha is 1 and sin_alpha is 0.
            float m = (90 - Declin) * 0.017453292f; //PI/180
            float cos_alpha = Mathf.Cos(m);
            float sin_alpha = Mathf.Sin(m);
            const float tm24 = 6.2831855f;

            // Hours to radians: TimeOfDay 6 gives tm = pi/2, so sin_tm = 1 and the direction lies
            // along +x before rotation.
            float tm = tm24 * TimeOfDay / 24;
            ToSun = calculateDirection(cos_alpha, sin_alpha, Month, Day, tm, Rotation);

            // The moon's hour angle trails the sun's by phase_of_moon of a full turn; month 3, day
            // 15 gives floor(105 / 29.53) = 3 and a phase of 3 / 29.53 ≈ 0.102.
            float phase_of_moon = Mathf.Floor((Month * 30 + Day) / 29.53f) / 29.53f;
            tm = tm24 * (-phase_of_moon + TimeOfDay / 24);
            ToMoon = calculateDirection(cos_alpha, sin_alpha, Month, Day, tm, Rotation);

            bool daylight = true;

            const float onedouble = 1f;
            const float twodouble = 2f;

            // lunaEclipse is 1 at phase 0.5 and 0 at phase 0 or 1; phase 0.102 gives about 0.204.
            float lunaEclipse = onedouble - twodouble * Mathf.Abs(phase_of_moon - 0.5f); // 0.0 - 0.5 -> 1.0 - 2 * phase ; 0.5 - 1.0 -> 2 * (phase - 0.5) - 1.0 = 2 * phase - 1.0 - 1 = 2 * phase - 2 = 2 * (phase - 1)
            // moon_appearance ramps from 0 at ToMoon.z 0.1 to 1 at about 0.243 and is clamped
            // between.
            float moon_appearance = (ToMoon.z - 0.1f) * 7.0f;
            if (moon_appearance < 0f) moon_appearance = 0.0f;
            if (moon_appearance > 1f) moon_appearance = 1f;

            // minute is the night floor for Bright, between about -1.03 and -0.88; a fuller,
            // higher moon lifts it.
            float minute = -1f + 0.15f * (lunaEclipse - 0.2f) * moon_appearance;
            // Bright ramps from 0 at ToSun.z -0.11 to 1 at ToSun.z 0.14, just above the horizon.
            Bright = (ToSun.z + 0.11f) * 4.0f;
            if (Bright >= 1.0f)
            {
                Bright = 1.0f;
            }
            else if (Bright <= minute)
            {
                // Moonlight replaces sunlight only when Bright hit the floor, the moon is above z
                // 0.1 and lunaEclipse exceeds 0.2; otherwise the sun remains the light source even
                // at night.
                if (ToMoon.z > 0.1f && lunaEclipse > 0.2f)
                {
                    daylight = false;
                }
                Bright = minute;
            }

            // Remaps Bright from [-1, 1] to [0, 1]; Bright 1 then gives Diffuse 1, Specular 1 and
            // Ambient 0.45, while Bright 0 gives 0.05, 0.4 and 0.15.
            Bright = 0.5f + Bright * 0.5f;
            float aux1n = 0.2f + Bright * 1.25f;
            Diffuse = 0.05f + Bright * 0.95f;
            Specular = 0.4f + Bright * 0.6f;
            Ambient = aux1n - Diffuse;

            if (daylight)
            {
                Color = new Color(1f, 0.97f, 0.9f);
                // reddy is positive while the sun is within z 0.25 of the horizon; at ToSun.z 0.1
                // it is 0.6, giving green 0.64 and blue 0.58.
                float reddy = onedouble - Mathf.Abs(ToSun.z) * 4.0f;
                if (reddy > 0)
                {
                    Color.g = onedouble - 0.6f * reddy;
                    Color.b = onedouble - 0.7f * reddy;
                }

                ToLight = ToSun;
                // Below the horizon the light is flattened onto the horizon plane and
                // renormalized, so it never points from below; a sun straight down leaves a zero
                // vector, which Unity's Normalize returns as zero.
                if (ToSun.z < 0.0f)
                {
                    ToLight.z = 0.0f;
                    ToLight.Normalize();
                }
            }
            else
            {
                // The moon's light color scales with lunaEclipse, with red cut to 70 percent.
                Color.r = 0.7f * lunaEclipse;
                Color.g = Color.b = lunaEclipse;
                ToLight = ToMoon;
            }
            // Converted after all the z-based tests above, which assume the z-up frame.
            ToSun = GL2Unity(ToSun);
            ToMoon = GL2Unity(ToMoon);
            ToLight = GL2Unity(ToLight);
            FromLight = -ToLight;
        }

        /// <summary>
        /// Maps z-up (x, y, z) to Unity's y-up (-x, z, y), mirroring x; for example (1, 2, 3)
        /// becomes (-1, 3, 2).
        /// </summary>
        static Vector3 GL2Unity(Vector3 value) => new Vector3(-value.x, value.z, value.y);

        /// <summary>
        /// Produces one face: for the computed sky it runs the job synchronously on a native copy
        /// of the template pixels, and for a solid color it fills finalTex directly. Apply with
        /// makeNoLongerReadable frees the CPU copy, so finalTex can't be read or written from
        /// script afterwards.
        /// </summary>
        private void calcSideTex(SideTexture sT)
        {
            if (!isSolidColor)
            {
                Color32[] colour = sT.initTex.GetPixels32();

                // TempJob memory must be disposed within a few frames; it is released right after
                // the job finishes below.
                NativeArray<Color32> tempColour = new NativeArray<Color32>(colour, Allocator.TempJob);
                tempColour.CopyFrom(colour);

                calcPixelParallel job = new calcPixelParallel();

                //In
                job.height = sT.initTex.height;
                job.width = sT.initTex.width;
                job.normal = sT.normal;
                job.tangent = sT.tangent;
                job.binormal = sT.binormal;
                job.uToSun = ToSun;
                job.uToMoon = ToMoon;
                job.bCalcGradient = bCalcGradient;
                job.bCalcSunHalo = bCalcSunHalo;
                job.bCalcMoonHalo = bCalcMoonHalo;
                job.Diffuse = Diffuse;
                job.moonPhase = moonPhase;
                job.Brightness = Bright;

                job.nativeColor = tempColour;

                job.jobsCount = jobsCount;

                // Runs Execute for indices 0 to jobsCount - 1, each index one band of rows;
                // Complete, just below, blocks until all bands finish so the array can be read.
                var handle = job.Schedule(jobsCount, 1);

                //Job is getting completed
                handle.Complete();

                // ToArray must come before Dispose, since reading the array after disposal would
                // fail.
                sT.finalTex.SetPixels32(tempColour.ToArray());
                tempColour.Dispose();
            }
            else
            {
                // Reads the fresh finalTex only to get a correctly sized array, which
                // SetTextureColor overwrites in full.
                Color32[] colour = sT.finalTex.GetPixels32();
                SetTextureColor(solidColor, sT, colour);
                sT.finalTex.SetPixels32(colour);
            }

            sT.finalTex.Apply(updateMipmaps: true, makeNoLongerReadable:true);
        }

        /// <summary>
        /// Per-band sky shader. Execute(i) turns each pixel of its rows into a view direction on
        /// the cube face and a 0-1 color. calcPixel then adds the sky effects, and the result is
        /// scaled by Brightness. The private fields are scratch values overwritten for each pixel
        /// before use.
        /// </summary>
        [BurstCompile(FloatPrecision = FloatPrecision.Low, CompileSynchronously = false)]
        public struct calcPixelParallel : IJobParallelFor
        {
            private float3 view;
            private float4 color;

            private float4 retColor;

            private float dotSun;
            private float dotMoon;
            private float reddy;
            private bool underGround;

            // Properties
            public float3 uToSun;
            public float3 uToMoon;

            public bool bCalcGradient;
            public bool bCalcSunHalo;
            public bool bCalcMoonHalo;

            public float Diffuse;
            public float moonPhase;
            public float Brightness;

            public int height;
            public int width;

            private float4 sunHaloColor;
            private float4 moonHaloColor;
            private float4 sunColor;
            private float4 moonColor;
            private float4 groundColor;
           
            private float4 ident;
            private float4 reddyColor;
            private float4 redStripColor;

            //In

            public float3 normal;
            public float3 tangent;
            public float3 binormal;
            //Out
            [NativeDisableParallelForRestriction]
            public NativeArray<Color32> nativeColor;
            public int jobsCount;

            public void Execute(int i)
            {
                // Halo and body colors use a 0-255-like scale and are multiplied by small factors
                // (0.001, 0.012, 0.008) below, while groundColor and reddyColor are fractions
                // applied directly.
                sunHaloColor = new Vector4(120, 110, 50, 1);
                moonHaloColor = new Vector4(40, 95, 110, 1);
                sunColor = new Vector4(80, 80, 50, 1);
                moonColor = new Vector4(30, 50, 50, 1);
                groundColor = new Vector4(0.2f, 0.2f, 0.4f, 1);
                reddyColor = new Vector4(0.2f, -0.5f, -0.3f, 0);
                redStripColor = new Vector4(80, 20, -15, 0);

                ident = new Vector4(1, 1, 1, 1);

                // With height 1024 and 16 batches each band is 64 rows, so index 3 covers rows 192
                // to 255.
                int divHeight = height / jobsCount;
                for (int a = i * divHeight; a < (i + 1) * divHeight; a++)
                {
                    for (int b = 0; b < width; b++)
                    {
                        int c = a * width + b;

                        // Direction from the cube center to pixel (b, a): the face center lies
                        // half the width along normal, columns step along -tangent and rows along
                        // binormal; with width 512, b = 0 sits 256 units along +tangent.
                        view = 0.5f * width * normal + (-0.5f * width + b) * -tangent + (-0.5f * height + a) * binormal;
                        view.x *= -1;
                        view = math.normalize(view);

                        // Only RGB is read; alpha is ignored, and dividing by 255 gives 0-1
                        // floats.
                        color.x = nativeColor[c].r;
                        color.y = nativeColor[c].g;
                        color.z = nativeColor[c].b;

                        color /= 255f;
                        //--------
                        calcPixel();

                        // Multiplying the Color scales alpha too, and the conversion to Color32
                        // clamps each channel to 0-255.
                        nativeColor[c] = new Color(retColor.x, retColor.y, retColor.z, 1) * Brightness;
                    }
                }
            }

            /// <summary>
            /// Order matters: the ground gradient scales retColor first, and the horizon strip sets
            /// reddy, which calcSunHalo then reads for its tint.
            /// </summary>
            void calcPixel()
            {
                retColor = color;
                dotSun = math.dot(view, uToSun);
                dotMoon = math.dot(view, uToMoon);

                underGround = view.y < 0.0f;

                if (bCalcGradient)  //Calculate BG Gradient
                {
                    // tan(1 rad) squared marks an elevation of 1 radian, about 57 degrees; steeper
                    // views keep phi at 1.
                    float tan_phi = math.tan(1.0f);
                    float tan2phi = tan_phi * tan_phi;

                    float3 view2 = view * view;
                 
                    float phi = 1.0f;
                    // phi becomes the absolute view elevation, capped at 1 radian, then (1 - phi)
                    // squared: 1 at the horizon and 0 at 1 radian or above; an elevation of 0.5
                    // gives 0.25.
                    if (tan2phi * (view2.x + view2.z) >= view2.y)
                    {
                        phi = math.atan2(view.y, math.sqrt(view2.x + view2.z)); //much faster, but unknown precision
                        phi = math.abs(phi);
                        if (phi > 1)
                            phi = 1;
                    }
                    phi = 1.0f - phi;

                    phi *= phi;

                    // Below ground, retColor is darkened by up to groundColor, cutting blue by as
                    // much as 40 percent; where phi exceeds 0.8, near the horizon, kk fades the
                    // darkening out, so phi 0.9 gives kk 0.5 and a red factor of 0.9.
                    if (underGround)
                    {
                        float tt = 0.0f;
                        if (phi > 0.8f)
                            tt = (phi - 0.8f) * 5.0f;
                        float kk = 1.0f - tt;
                        retColor *= ident - groundColor * kk;
             
                    }
                }

                calcRedHorizonStrip();
                if (bCalcSunHalo)
                {
                    calcSunHalo();
                }
                if (bCalcMoonHalo)
                {
                    calcMoonHalo();
                }
            }

            void calcRedHorizonStrip()
            {
                if (underGround)
                    return;

                // reddy is below 1 only while the sun is within y 1/7, about 0.143, of the
                // horizon; the strip grows as the sun nears it.
                reddy = math.abs(uToSun.y) * 7.0f;
                if (reddy < 1)
                {
                    float ddd;
                    float vvv = math.abs(view.y);

                    // ddd is strongest for views level with the horizon and zero straight up;
                    // facing the sun doubles it at most, and facing away raises it by up to 1.3
                    // times.
                    float eee = math.abs(1 - vvv);
                    ddd = eee * (1 - reddy);

                    if (dotSun > 0)
                        ddd *= (1 + dotSun);
                    else
                        ddd *= 1 - dotSun * 0.3f;

                    float4 temp713 = new float4(0);
                    temp713.y = 20 * (1 - reddy);
                    temp713 += redStripColor * ddd;
                    // Example: sun at y 0, a level view facing it (dotSun 1) gives ddd 2, adding
                    // 0.48 red, 0.18 green and -0.09 blue.
                    retColor += temp713 * 0.003f;
                }
            }

            /// <summary>
            /// The halo starts where dotSun exceeds 0.55 and reaches (0.45 * 2.2) squared ≈ 0.98
            /// when facing the sun; near sunset temp4 shifts the tint through reddyColor.
            /// </summary>
            void calcSunHalo()
            {
                //Sun halo calculation
                float dd = math.max(0, dotSun - 0.55f) * 2.2f;
                dd *= dd;

                float4 temp4 = ident;
                if (reddy < 1)
                {
                    temp4 += (1 - reddy) * reddyColor;
                }
                if (!underGround)
                {
                    const float k = 0.001f;
                    retColor += k * dd * sunHaloColor * temp4;
                    //Sun calculation

                    if (dotSun > 0.99f)
                    {
                        // The disc: dotSun above 0.99 gives dotSun2 from 0 to 0.81; past 0.765 it
                        // steepens by 50 times, so dotSun 1 reaches 3.06, which is capped to 2.5
                        // and gives a sharp edge.
                        float dotSun2 = (dotSun - 0.99f) * 90.0f;
                        dotSun2 *= dotSun2;
                        if (dotSun2 > 0.765f)
                        {
                            dotSun2 += (dotSun2 - 0.765f) * 50;

                            if (dotSun2 > 2.5f)
                                dotSun2 = 2.5f;
                        }
                        retColor += k * sunColor * dotSun2 * temp4;
                    }
                }
            }

            void calcMoonHalo()
            {
                //Moon halo calculation
                float dd = math.max(0, dotMoon - 0.85f) * 6.6f; // 85f - 1 (max/min)
                dd *= dd;

                // dd2 is largest with a low Diffuse and moonPhase near 0.5; Diffuse 0.05 and
                // moonPhase 0.5 give about 0.944, while a Diffuse above 0.9 makes it negative.
                float dd2 = (0.9f - Diffuse) * 1.1111f * (1 - 2 * math.abs(moonPhase - 0.5f));

                // dd3 fades the halo in as the moon rises from y -0.02 to 0.03, and is then
                // quartered to at most 0.25.
                float dd3 = (uToMoon.y + 0.02f) * 20;
                if (dd3 > 1)
                    dd3 = 1;
                if (dd3 < 0)
                    dd3 = 0;

                dd3 *= 0.25f;

                if (!underGround)
                {
                    const float k = 0.012f;
                    retColor += (k * dd3 * dd) * moonHaloColor * dd2;


                    if (dotMoon > 0.99f)
                    {
                        // At dotMoon 1, dotMoon2 is 0.25, which the step past 0.239 raises to
                        // about 0.855.
                        float dotMoon2 = (dotMoon - 0.99f) * 50; //50 = 1 / (1 - 0.99f)
                        dotMoon2 *= dotMoon2;
                        if (dotMoon2 > 0.239f)
                        {
                            dotMoon2 += (dotMoon2 - 0.239f) * 55;
                            if (dotMoon2 > 1.8f)
                                dotMoon2 = 1.8f;
                        }
                        retColor += 0.008f * dotMoon2 * moonColor * dd2;
                    }
                }
            }
        }

        /// <summary>
        /// On the first call this builds the face table and loads the template, and later calls
        /// destroy the previously generated textures first. It then creates an RGBA32 target for
        /// each face at the template's size. If a skybox is set, it generates each face and assigns
        /// it under the same shader property. A missing source or failed creation logs an error and
        /// stops.
        /// </summary>
        private void calcSkyBox()
        {
            Material mat;
            float startTime;

            if (!isSkyboxLoaded)
            {
                validateSideTex();

                initialSkybox = Resources.Load<Material>("InitialSkybox");

                isSkyboxLoaded = true;
            }
            else
            {
                for (int i = 0; i < 6; ++i)
                {
                    if (sideTex[i].finalTex != null)
                        aux.TextureHelper.DestroyTexture(sideTex[i].finalTex);
                }
            }

            for (int i = 0; i < 6; ++i)
            {
                // The explicit cast throws if the property holds a texture that is not a
                // Texture2D.
                sideTex[i].initTex = (Texture2D)initialSkybox.GetTexture(sideTex[i].textureName);
                if (sideTex[i].initTex == null)
                {
                    Debug.LogError("Source texture " + sideTex[i].textureName + " not found.");
                    return;
                }

                sideTex[i].finalTex = TextureHelper.CreateEmpty(sideTex[i].textureName, sideTex[i].initTex.width, sideTex[i].initTex.height, TextureFormat.RGBA32, true, false, false);

                if (sideTex[i].finalTex == null)
                {
                    Debug.LogError("Target texture " + sideTex[i].textureName + " not found.");
                    return;
                }

                sideTex[i].finalTex.wrapMode = TextureWrapMode.Clamp;
            }

            startTime = Time.realtimeSinceStartup;
            mat = RenderSettings.skybox;

            if (mat != null)
            {
                for (int n = 0; n < 6; n++)
                {                                                         
                    calcSideTex(sideTex[n]);
                    mat.SetTexture(sideTex[n].textureName, sideTex[n].finalTex);
                }
                Debug.Log("Skybox generation time: " + ((Time.realtimeSinceStartup - startTime) * 1000f).ToString() + "ms");
            }

        }       

        /// <summary>
        /// Replaces all six entries with new objects, dropping any textures they held, and sets
        /// each face's axes and skybox property name; the side faces step rows along +y, while the
        /// up and down faces use -z and +z.
        /// </summary>
        public void validateSideTex()
        {            
            for (int i = 0; i < 6; ++i)
            {
                sideTex[i] = new SideTexture();
            }

            sideTex[0].normal = new Vector3(0.0f, 0.0f, 1.0f);
            sideTex[0].tangent = new Vector3(1.0f, 0.0f, 0.0f);
            sideTex[0].binormal = new Vector3(0.0f, 1.0f, 0.0f);
            sideTex[0].textureName = "_FrontTex";

            sideTex[1].normal = new Vector3(0.0f, 0.0f, -1.0f);
            sideTex[1].tangent = new Vector3(-1.0f, 0.0f, 0.0f);
            sideTex[1].binormal = new Vector3(0.0f, 1.0f, 0.0f);
            sideTex[1].textureName = "_BackTex";

            sideTex[2].normal = new Vector3(-1.0f, 0.0f, 0.0f);
            sideTex[2].tangent = new Vector3(0.0f, 0.0f, 1.0f);
            sideTex[2].binormal = new Vector3(0.0f, 1.0f, 0.0f);
            sideTex[2].textureName = "_LeftTex";

            sideTex[3].normal = new Vector3(1.0f, 0.0f, 0.0f);
            sideTex[3].tangent = new Vector3(0.0f, 0.0f, -1.0f);
            sideTex[3].binormal = new Vector3(0.0f, 1.0f, 0.0f);
            sideTex[3].textureName = "_RightTex";

            sideTex[4].normal = new Vector3(0.0f, 1.0f, 0.0f);
            sideTex[4].tangent = new Vector3(1.0f, 0.0f, 0.0f);
            sideTex[4].binormal = new Vector3(0.0f, 0.0f, -1.0f);
            sideTex[4].textureName = "_UpTex";

            sideTex[5].normal = new Vector3(0.0f, -1.0f, 0.0f);
            sideTex[5].tangent = new Vector3(1.0f, 0.0f, 0.0f);
            sideTex[5].binormal = new Vector3(0.0f, 0.0f, 1.0f);
            sideTex[5].textureName = "_DownTex";
        }

        /// <summary>
        /// Public entry: records whether to fill the faces with _color instead of the computed sky,
        /// then regenerates; call SetAstronomic first so the job sees current sun and moon data.
        /// </summary>
        public void calculateSkyBox(bool _isSolidColor, Color _color)
        {
            isSolidColor = _isSolidColor;
            solidColor = _color;
            calcSkyBox();
        }


        /// <summary>
        /// Fills col row by row with color converted to Color32; col must hold at least width *
        /// height entries of finalTex.
        /// </summary>
        private static void SetTextureColor(Color color, SideTexture sT, Color32[] col)
        {
            for (int i = 0; i < sT.finalTex.height; ++i)
            {
                for (int j = 0; j < sT.finalTex.width; ++j)
                {
                    col[i * sT.finalTex.width + j] = color;
                }
            }
        }
    }
}
