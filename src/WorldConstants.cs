/*
 * Central table of world layout numbers: nominal screen and player sizes, camera tilt, parallax
 * plane depths, sprite draw orders, and collider and trigger layers. Parallax values come from
 * small per-plane arrays, which are read through lookups that clamp the index at the top. Layer
 * indices and masks are resolved once from Unity layer names in the static constructor.
 */
using UnityEngine;

public class WorldConstants
{
    public const float NOMINAL_SCREEN_WIDTH = 1024f;
    public const float NOMINAL_SCREEN_HEIGHT = 768f;

    public const float NOMINAL_PLAYER_HEIGHT = 112f;

    public const int DEFAULT_ELEMENT_SHOOTABLE_HEIGHT = 125;

    public const float CAMERA_TILT = 12.0f;

    //projection xy of 512 wide baseline at Z --> screen  512
    public const float CAMERA_BASELINE_WIDTH = 512f;

    public const float HORIZON_Z = 384f;

    public const float YZ_TO_WORLD_Z = 1.5f;

    public const float GROUND_HORIZON_OVERLAP = 0.1f;
    public const float FLOOR_HORIZON_OVERLAP = 15f;
    public const float FLOOR_SIDEWALL_OVERLAP = 5f;

    const float CLOUD_Z_MIN_OFFSET = -50f;
    const float CLOUD_Z_MAX_OFFSET = 50f;
    /// <summary>
    /// Clouds sit from 50 below to 50 above plane 1's depth: 294 + 384 = 678, so the range is 628
    /// to 728.
    /// </summary>
    public static float CLOUD_Z_MIN { get { return CLOUD_Z_MIN_OFFSET + ParallaxZForPlane(1); } }
    public static float CLOUD_Z_MAX { get { return CLOUD_Z_MAX_OFFSET + ParallaxZForPlane(1); } }

    /// <summary>
    /// Indices 0 and 1 are the two parallax planes; an index past the end reuses the last entry,
    /// and a negative index gets the caller's default.
    /// </summary>
    static float[] PARALLAX_Z = new float[2] {
        144f, 294.0f
    };
    static float[] PARALLAX_Y = new float[2] {
        -50f, -16.0f
    };
    static float[] PARALLAX_COLOR = new float[2] {
        0.333f, 0.666f
    };
    static float[] PARALLAX_DROPCLOTH_HEIGHT = new float[2] {
        50f, 50f
    };

    public const float PARALLAX_Z_FOR_FOREGROUND = 0f;
    public const float PARALLAX_Y_FOR_FOREGROUND = 0f;
    public const float PARALLAX_COLOR_FOR_FOREGROUND = 1f;
    public const float PARALLAX_DROPCLOTH_HEIGHT_FOR_FOREGROUND = 50f;
    public const float PARALLAX_DROPCLOTH_COLOR_FOR_FOREGROUND = 0f;

    public const float SPRITE_PIXELS_PER_UNIT = 3f;
    public const float PLACEHOLDER_SPRITE_PIXELS_PER_UNIT = 1f;

    /// <summary>
    /// Draw orders rise from clouds and parallax through ground, horizon and shadows to the element
    /// range of 1000 to 20200, then up to the letterbox at 32767, the largest 16-bit signed value.
    /// </summary>
    public const int WAA_CLOUD_FAR_DRAW_ORDER_MIN = 100;
    public const int WAA_PARALLAX_2_DRAW_ORDER = 200;
    public const int WAA_CLOUD_NEAR_DRAW_ORDER_MAX = 299;
    public const int WAA_PARALLAX_1_DRAW_ORDER = 400;
    public const int WAA_GROUND_DRAW_ORDER = 600;
    public const int WAA_HORIZON_DRAW_ORDER = 800;
    public const int WAA_SHADOW_DRAW_ORDER = 900;
    public const float SHADOW_MIN_LIGHT_DISTANCE = 10f;
    public const int WAA_ELEMENT_DRAW_ORDER_MIN = 1000;
    public const int WAA_ELEMENT_DRAW_ORDER_MAX = 20200;
    public const int WAA_SCREEN_SPACE_LIGHTING_DRAW_ORDER = 20500;
    public const int WAA_PARALLAX_FOREGROUND_DRAW_ORDER = 21000;
    public const int WAA_LETTERBOX_DRAW_ORDER = 32767;
    public const float LETTERBOX_WIDTH = 1024f;
    public const float LETTERBOX_HEIGHT = 1024f;

    //--colliders and triggers

    public static float ELEMENT_SPRITE_Y_OFFSET = -5f;

    public const float POPUP_Y_OFFSET = 150f;

    public static int COLLIDER_LAYER { get; private set; }
    public static int COLLIDER_LAYER_MASK { get; private set; }
    public const float COLLIDER_WIDTH = 1f;
    public const float COLLIDER_EXTEND_FORWARD = 10f;
    public const float COLLIDER_EXTEND_BACK = 5f;
    public const float SLIDE_AROUND_COLLIDER_WIDTH = 15f;

    public static int TRIGGER_LAYER { get; private set; }
    public static int TRIGGER_LAYER_MASK { get; private set; }
    public const float TRIGGER_EXTRA_WIDTH = 10f;
    /// <summary>
    /// Triggers are wider than colliders by the extra width: 1 + 10 = 11.
    /// </summary>
    public static float TRIGGER_WIDTH { get { return COLLIDER_WIDTH + TRIGGER_EXTRA_WIDTH; } }

    public const float DEFAULT_ELEMENT_SOUND_FALLOFF = 256f;
    public const float DEFAULT_FOLEY_SOUND_FALLOFF = 256f;

    /// <summary>
    /// Runs once before first use, so the layer indices come from the project's layer names; each
    /// mask is a single bit at that index, so layer 8 gives 256.
    /// </summary>
    static WorldConstants()
    {
        {
            COLLIDER_LAYER = LayerMask.NameToLayer("colliders");
            COLLIDER_LAYER_MASK = 1 << COLLIDER_LAYER;
        }
        {
            TRIGGER_LAYER = LayerMask.NameToLayer("trigger_volumes");
            TRIGGER_LAYER_MASK = 1 << TRIGGER_LAYER;
        }
    }

    /// <summary>
    /// Plane depths are measured beyond the horizon: plane 0 gives 144 + 384 = 528, and a negative
    /// plane gives just HORIZON_Z, which is 384.
    /// </summary>
    public static float ParallaxZForPlane(int i)
    {
        return GFromTable(0f, PARALLAX_Z, i) + HORIZON_Z;
    }

    public static float ParallaxYForPlane(int i)
    {
        return GFromTable(0f, PARALLAX_Y, i);
    }

    /// <summary>
    /// A negative index returns 1; plane 1 returns 0.666.
    /// </summary>
    public static float ParallaxColorForPlane(int i)
    {
        return GFromTable(1f, PARALLAX_COLOR, i);
    }

    public static float ParallaxDropclothHeightForPlane(int i)
    {
        return GFromTable(0f, PARALLAX_DROPCLOTH_HEIGHT, i);
    }

    /// <summary>
    /// Clamps the index at the top but not at the bottom: i = 5 on a two-entry table returns
    /// tab[1], while any negative i returns def instead of a table entry.
    /// </summary>
    static float GFromTable(float def, float[] tab, int i)
    {
        if (i < 0)
        {
            return def;
        }
        else if (i < tab.Length)
        {
            return tab[i];
        }
        else
        {
            return tab[tab.Length - 1];
        }
    }
}
