/*
 * Hashes fixed lists of shader, parameter, bone and texture names with Jenkins.Hash, and registers
 * their readable strings once into the shared name table. The public sampler constants and the
 * internal sets and arrays are built when the type initializes, so callers can classify samplers
 * without ever touching the string lists. A dictionary built from two lists of texture/sampler
 * pairs maps texture parameter hashes onto sampler hashes, and passes any other hash through
 * unchanged. Register gathers every list, generated ped drawable names and lines from an embedded
 * resource, and hands them all to HashNames.Shared in one call. Register runs at most once, and
 * only when EnsureRegistered is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RPFView.Core.Hashing;

namespace RPFView.Models;

/// <summary>
/// All state is static and readonly, so each field is initialized before any member can be used.
/// Static initializers run in textual order, so a field whose initializer reads another field must
/// stay below that field.
/// </summary>
public static class ModelNames
{
    /// <summary>
    /// Declared first, yet safe, because the Lazy only calls Register when Value is first read, and
    /// by then the whole type is initialized. ExecutionAndPublication makes concurrent callers wait
    /// on one run instead of registering twice. If Register throws, the Lazy caches that exception
    /// and rethrows it on every later EnsureRegistered call.
    /// </summary>
    private static readonly Lazy<int> s_registration = new(Register,LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Each hash is computed once at type initialization, so comparing against these constants
    /// costs one integer compare rather than hashing a string per lookup.
    /// </summary>
    public static readonly uint DiffuseSampler  = Jenkins.Hash("DiffuseSampler");
    public static readonly uint BumpSampler     = Jenkins.Hash("BumpSampler");
    public static readonly uint SpecSampler     = Jenkins.Hash("SpecSampler");

    /// <summary>
    /// This is an array rather than a set, so entries keep their listed order and lookups against
    /// it are linear. None of these names also appears in NonDiffuseSamplers.
    /// </summary>
    internal static readonly uint[] DiffuseFallbacks = Hashes(
        "DiffuseSampler2","DiffuseTexSampler","TextureSampler_layer0","TextureSampler",
        "DiffuseSamplerPhase2","PlateBgSampler","DiffuseExtraSampler","DiffuseHfSampler",
        "DiffuseNoBorderTexSampler","TextureGrassSampler");

    /// <summary>
    /// Building the HashSet from hashes gives constant-time membership tests, and any repeated name
    /// would collapse into a single entry.
    /// </summary>
    internal static readonly HashSet<uint> NonDiffuseSamplers = new(Hashes(
        "BumpSampler","SpecSampler","DetailSampler","TintPaletteSampler","DirtSampler",
        "DirtBumpSampler","DamageSampler","EnvironmentSampler","PlateBgBumpSampler",
        "FontNormalSampler","lookupSampler",
        "BumpSampler_layer0","BumpSampler_layer1","BumpSampler_layer2","BumpSampler_layer3",
        "heightMapSamplerLayer0","heightMapSamplerLayer1","heightMapSamplerLayer2","heightMapSamplerLayer3",
        "WrinkleMaskSampler_0","WrinkleMaskSampler_1","WrinkleMaskSampler_2",
        "WrinkleMaskSampler_3","WrinkleMaskSampler_4","WrinkleMaskSampler_5",
        "WrinkleSampler_A","WrinkleSampler_B","StubbleSampler","SnowSampler",
        "DistanceMapSampler","AnisoNoiseSpecSampler","NoiseSampler","ReflectionSampler",
        "FlowSampler","FoamSampler","HeightSampler","ComboHeightTexSampler","MaskSampler",
        "DetailMapSampler","SpecularSampler","NormalSampler","DamagedWheelSampler",
        "DiffuseWrinkleSampler","volumeSampler","PaletteSampler","ShadowSampler",
        "TextureSamplerDiffPal"
        ));


    /// <summary>
    /// Register adds each of these names twice, once bare and once with ".sps" appended, so both
    /// spellings can be resolved from their hashes.
    /// </summary>
    private static readonly string[] ShaderNames =
    [
        "default","default_noedge","default_spec","default_detail","default_terrain_wet",
        "default_um","default_tnt","gta_default","rage_default","albedo_alpha",
        "billboard_nobump","blend_2lyr","cable","cpv_only","distance_map","leaves",
        "minimap","mirror_crack","mirror_decal","mirror_default","parallax",
        "parallax_specmap","parallax_steep","ptfx_model","radar","reflect","reflect_alpha",
        "reflect_decal","silhouettelayer","sky_system","spec","spec_alpha","spec_const",
        "spec_decal","spec_reflect","spec_reflect_alpha","spec_reflect_decal",
        "spec_screendooralpha","spec_tnt","spec_twiddle_tnt","alpha","black","blank",
        "clouds_altitude","clouds_anim","clouds_animsoft","clouds_fast","clouds_fog",
        "clouds_soft","debug_bones","im","postfx","shadowtexture","rope_default",
        "terrain_lod","grass","grass_batch","grass_camera_aligned","grass_fur",
        "grass_fur_lod","grass_fur_mask","grass_fur_tnt","normal","normal_alpha",
        "normal_cubemap_reflect","normal_cutout","normal_cutout_tnt","normal_cutout_um",
        "normal_decal","normal_decal_pxm","normal_decal_pxm_tnt","normal_decal_tnt",
        "normal_detail","normal_detail_dpm","normal_detail_dpm_tnt",
        "normal_detail_dpm_vertdecal_tnt","normal_detail_dpm_wrap","normal_diffspec",
        "normal_diffspec_detail","normal_diffspec_detail_dpm","normal_diffspec_detail_dpm_tnt",
        "normal_diffspec_detail_dpm_vertdecal_tnt","normal_diffspec_detail_dpm_wind",
        "normal_diffspec_detail_tnt","normal_diffspec_tnt","normal_pxm","normal_pxm_tnt",
        "normal_reflect","normal_reflect_alpha","normal_reflect_decal",
        "normal_reflect_screendooralpha","normal_screendooralpha","normal_spec",
        "normal_spec_alpha","normal_spec_batch","normal_spec_cubemap_reflect",
        "normal_spec_cutout","normal_spec_cutout_tnt","normal_spec_decal",
        "normal_spec_decal_detail","normal_spec_decal_nopuddle","normal_spec_decal_pxm",
        "normal_spec_decal_tnt","normal_spec_detail","normal_spec_detail_dpm",
        "normal_spec_detail_dpm_texdecal_tnt","normal_spec_detail_dpm_tnt",
        "normal_spec_detail_dpm_vertdecal_tnt","normal_spec_detail_tnt","normal_spec_dpm",
        "normal_spec_emissive","normal_spec_pxm","normal_spec_pxm_tnt","normal_spec_reflect",
        "normal_spec_reflect_alpha","normal_spec_reflect_decal",
        "normal_spec_reflect_emissivenight","normal_spec_reflect_emissivenight_alpha",
        "normal_spec_screendooralpha","normal_spec_tnt","normal_spec_twiddle",
        "normal_spec_um","normal_spec_wrinkle","normal_terrain_wet","normal_tnt",
        "normal_tnt_alpha","normal_um","normal_um_tnt","normal_wind","cutout","cutout_fence",
        "cutout_fence_normal","cutout_hard","cutout_spec_tnt","cutout_tnt","cutout_um",
        "decal","decal_amb_only","decal_diff_only_um","decal_dirt","decal_emissive_only",
        "decal_emissivenight_only","decal_glue","decal_normal_blend_2lyr","decal_normal_only",
        "decal_normal_spec_um","decal_shadow_only","decal_spec_only","decal_tnt","emissive",
        "emissive_additive_alpha","emissive_additive_uv_alpha","emissive_alpha",
        "emissive_alpha_tnt","emissive_clip","emissive_speclum","emissive_tnt",
        "emissivenight","emissivenight_alpha","emissivenight_geomnightonly","emissivestrong",
        "emissivestrong_alpha","glass","glass_breakable","glass_breakable_screendooralpha",
        "glass_displacement","glass_emissive","glass_emissive_alpha","glass_emissivenight",
        "glass_emissivenight_alpha","glass_env","glass_normal_spec_reflect","glass_pv",
        "glass_pv_env","glass_reflect","glass_spec","vehicle_badges","vehicle_basic",
        "vehicle_blurredrotor","vehicle_blurredrotor_emissive","vehicle_cloth","vehicle_cloth2",
        "vehicle_cutout","vehicle_dash_emissive","vehicle_dash_emissive_opaque","vehicle_decal",
        "vehicle_decal2","vehicle_detail","vehicle_detail2","vehicle_emissive_alpha",
        "vehicle_emissive_opaque","vehicle_generic","vehicle_interior","vehicle_interior2",
        "vehicle_licenseplate","vehicle_lights","vehicle_lightsemissive",
        "vehicle_lightsemissive_siren","vehicle_mesh","vehicle_mesh2_enveff","vehicle_mesh_enveff",
        "vehicle_paint1","vehicle_paint1_enveff","vehicle_paint2","vehicle_paint2_enveff",
        "vehicle_paint3","vehicle_paint3_enveff","vehicle_paint3_lvr","vehicle_paint4",
        "vehicle_paint4_emissive","vehicle_paint4_enveff","vehicle_paint5_enveff",
        "vehicle_paint6","vehicle_paint6_enveff","vehicle_paint7","vehicle_paint7_enveff",
        "vehicle_paint8","vehicle_paint9","vehicle_shuts","vehicle_tire","vehicle_tire_emissive",
        "vehicle_track","vehicle_track2","vehicle_track2_emissive","vehicle_track_ammo",
        "vehicle_track_cutout","vehicle_track_emissive","vehicle_track_siren","vehicle_vehglass",
        "vehicle_vehglass_inner","ped","ped_alpha","ped_cloth","ped_cloth_enveff","ped_decal",
        "ped_decal_decoration","ped_decal_expensive","ped_decal_medals","ped_decal_nodiff",
        "ped_default","ped_default_cloth","ped_default_enveff","ped_default_mp",
        "ped_default_palette","ped_emissive","ped_enveff","ped_fur","ped_hair_cutout_alpha",
        "ped_hair_spiked","ped_hair_spiked_enveff","ped_hair_spiked_mask",
        "ped_hair_spiked_noalpha","ped_nopeddamagedecals","ped_palette","ped_wrinkle",
        "ped_wrinkle_cloth","ped_wrinkle_cloth_enveff","ped_wrinkle_cs","ped_wrinkle_enveff",
        "cloth_default","cloth_normal_spec","cloth_normal_spec_alpha","cloth_normal_spec_cutout",
        "cloth_normal_spec_tnt","cloth_spec_alpha","cloth_spec_cutout","terrain_cb_4lyr",
        "terrain_cb_4lyr_2tex","terrain_cb_4lyr_2tex_blend","terrain_cb_4lyr_2tex_blend_lod",
        "terrain_cb_4lyr_2tex_blend_pxm","terrain_cb_4lyr_2tex_blend_pxm_spm",
        "terrain_cb_4lyr_2tex_pxm","terrain_cb_4lyr_cm","terrain_cb_4lyr_cm_pxm",
        "terrain_cb_4lyr_cm_pxm_tnt","terrain_cb_4lyr_cm_tnt","terrain_cb_4lyr_lod",
        "terrain_cb_4lyr_pxm","terrain_cb_4lyr_pxm_spm","terrain_cb_4lyr_spec",
        "terrain_cb_4lyr_spec_int","terrain_cb_4lyr_spec_int_pxm","terrain_cb_4lyr_spec_pxm",
        "terrain_cb_w_4lyr","terrain_cb_w_4lyr_2tex","terrain_cb_w_4lyr_2tex_blend",
        "terrain_cb_w_4lyr_2tex_blend_lod","terrain_cb_w_4lyr_2tex_blend_pxm",
        "terrain_cb_w_4lyr_2tex_blend_pxm_spm","terrain_cb_w_4lyr_2tex_blend_pxm_tn_spm",
        "terrain_cb_w_4lyr_2tex_blend_tt","terrain_cb_w_4lyr_2tex_pxm","terrain_cb_w_4lyr_cm",
        "terrain_cb_w_4lyr_cm_pxm","terrain_cb_w_4lyr_cm_pxm_tnt","terrain_cb_w_4lyr_cm_tnt",
        "terrain_cb_w_4lyr_lod","terrain_cb_w_4lyr_pxm","terrain_cb_w_4lyr_pxm_spm",
        "terrain_cb_w_4lyr_spec","terrain_cb_w_4lyr_spec_int","terrain_cb_w_4lyr_spec_int_pxm",
        "terrain_cb_w_4lyr_spec_pxm","trees","trees_camera_aligned","trees_camera_facing",
        "trees_lod","trees_lod2","trees_lod_tnt","trees_normal","trees_normal_diffspec",
        "trees_normal_diffspec_tnt","trees_normal_spec","trees_normal_spec_camera_aligned",
        "trees_normal_spec_camera_aligned_tnt","trees_normal_spec_camera_facing",
        "trees_normal_spec_camera_facing_tnt","trees_normal_spec_tnt","trees_normal_spec_wind",
        "trees_shadow_proxy","trees_tnt","water_decal","water_foam","water_fountain","water_mesh",
        "water_poolenv","water_river","water_riverfoam","water_riverlod","water_riverocean",
        "water_rivershallow","water_shallow","water_terrainfoam","weapon_emissive_tnt",
        "weapon_emissivestrong_alpha","weapon_normal_spec_alpha","weapon_normal_spec_cutout_palette",
        "weapon_normal_spec_detail_palette","weapon_normal_spec_detail_tnt",
        "weapon_normal_spec_palette","weapon_normal_spec_tnt",
    ];

    /// <summary>
    /// Only Register reads these names, so they matter just for hash-to-text resolution. Several of
    /// them, DiffuseSampler among them, also come in again through the Gen9 pairs.
    /// </summary>
    private static readonly string[] ParameterNames =
    [
        "DiffuseSampler","BumpSampler","SpecSampler","DetailSampler","TintPaletteSampler",
        "DirtSampler","DirtBumpSampler","DamageSampler","EnvironmentSampler","PlateBgSampler",
        "PlateBgBumpSampler","FontSampler","FontNormalSampler","DiffuseSampler2",
        "DiffuseSampler3","DiffuseTexSampler","DiffuseSamplerPhase2","TextureSampler",
        "TextureSampler_layer0","TextureSampler_layer1","TextureSampler_layer2",
        "TextureSampler_layer3","BumpSampler_layer0","BumpSampler_layer1","BumpSampler_layer2",
        "BumpSampler_layer3","heightMapSamplerLayer0","heightMapSamplerLayer1",
        "heightMapSamplerLayer2","heightMapSamplerLayer3","lookupSampler",
        "WrinkleMaskSampler_0","WrinkleMaskSampler_1","WrinkleMaskSampler_2",
        "WrinkleMaskSampler_3","WrinkleMaskSampler_4","WrinkleMaskSampler_5",
        "WrinkleSampler_A","WrinkleSampler_B","StubbleSampler","SnowSampler",
        "DistanceMapSampler","AnisoNoiseSpecSampler","DiffuseExtraSampler","DiffuseHfSampler",
        "DiffuseNoBorderTexSampler","NoiseSampler","ReflectionSampler","FlowSampler",
        "FoamSampler","HeightSampler","ComboHeightTexSampler","TextureGrassSampler","MaskSampler",
        "DetailMapSampler","SpecularSampler","NormalSampler","DamagedWheelSampler",
        "DiffuseWrinkleSampler","volumeSampler","PaletteSampler","ShadowSampler",
        "TextureSamplerDiffPal","specularIntensityMult","specularFalloffMult","specularFresnel",
        "specMapIntMask","bumpiness","HardAlphaBlend","useTessellation","wetnessMultiplier",
        "globalAnimUV0","globalAnimUV1","emissiveMultiplier","detailSettings",
        "parallaxSelfShadowAmount","envEffScale","envEffThickness","envEffTexTileUV",
        "dirtLevelMod","dirtColor","matDiffuseColor","matDiffuseColor2",
        "matDiffuseSpecularRampEnabled","DiffuseTex2AlphaMult","alphaScale","AlphaTest",
        "AlphaTestValue","AlphaMaskMapping","fade_thickness","zShift","WindGlobalParams",
        "umGlobalParams","umGlobalOverrideParams","orderNumber","reflectivePower",
        "DamagedWheelOffsets","Specular2Factor","Specular2ColorIntensity","Specular2Color_DirLerp",
        "Specular2Color","Fresnel","Fresnel2","FresnelRolloff","LetterIndex1","LetterIndex2",
        "LetterSize","LicensePlateFontExtents","LicensePlateFontTint","numLetters",
        "distEpsilonScaleMin","distMapCenterVal","FontOutlineMinMaxDepthEnabled","FontOutlineColor",
        "tintPaletteSelector","TintPaletteSelector","wrinkleMaskStrengths0","wrinkleMaskStrengths1",
        "wrinkleMaskStrengths2","wrinkleMaskStrengths3","wrinkleMaskStrengths4",
        "wrinkleMaskStrengths5","StubbleControl","stubbleControl","envEffColorMod",
        "diffuse2SpecMod","AnisotropicSpecularIntensity","AnisotropicSpecularExponent",
        "AnisotropicSpecularColour","furLayerParams","furAttenCoef","furStiffness",
        "furSelfShadowMin","furAOBlend","furNoiseUVScale","furLayerStep","furMaxLayers",
        "furMinLayers","furShadow01","furShadow23","furLength","RippleSpeed","RippleScale",
        "RippleBumpiness","FlowParams","DisplParams","materialWetnessMultiplier","SnowParams",
        "TintPaletteSampler",
    ];

    /// <summary>
    /// Bone names are registered only so that their hashes can be shown as text. Nothing in this
    /// class matches against them.
    /// </summary>
    private static readonly string[] CommonBoneNames =
    [
        "chassis","chassis_dummy","chassis_lowlod","bodyshell","boot","bonnet","bumper_f",
        "bumper_r","door_dside_f","door_dside_r","door_pside_f","door_pside_r","wheel_lf",
        "wheel_rf","wheel_lm1","wheel_rm1","wheel_lr","wheel_rr","windscreen","windscreen_r",
        "window_lf","window_rf","window_lr","window_rr","steeringwheel","engine","exhaust",
        "petrolcap","spoiler","misc_a","misc_b","seat_dside_f","seat_pside_f","headlight_l",
        "headlight_r","taillight_l","taillight_r","indicator_lf","indicator_rf",
        "indicator_lr","indicator_rr","brakelight_l","brakelight_r","reversinglight_l",
        "reversinglight_r","SKEL_ROOT","SKEL_Pelvis","SKEL_Spine_Root","SKEL_Spine0",
        "SKEL_Spine1","SKEL_Spine2","SKEL_Spine3","SKEL_Head","SKEL_Neck_1","SKEL_L_Thigh",
        "SKEL_R_Thigh","SKEL_L_Calf","SKEL_R_Calf","SKEL_L_Foot","SKEL_R_Foot","SKEL_L_Clavicle",
        "SKEL_R_Clavicle","SKEL_L_UpperArm","SKEL_R_UpperArm","SKEL_L_Forearm","SKEL_R_Forearm",
        "SKEL_L_Hand","SKEL_R_Hand",
    ];

    /// <summary>
    /// Each pair sends a texture name to the sampler name it is looked up under. These pairs feed
    /// both the Gen9TextureParameters dictionary and registration, where both halves of every pair
    /// are added. Texture names must stay unique across this list and the Rdr2 list, because
    /// ToDictionary throws on a duplicate key and would fail type initialization.
    /// </summary>
    private static readonly (string Texture, string Sampler)[] Gen9TextureParameterPairs =
    [
        ("DiffuseTex","DiffuseSampler"),("DiffuseTex2","DiffuseSampler2"),("DiffuseTex3","DiffuseSampler3"),
        ("BumpTex","BumpSampler"),("BumpTex2","BumpSampler2"),("SpecularTex","SpecSampler"),
        ("DiffuseTexPal","TextureSamplerDiffPal"),("DiffuseHfTex","DiffuseHfSampler"),
        ("DetailTex","DetailSampler"),("DirtTex","DirtSampler"),("DirtBumpTex","DirtBumpSampler"),
        ("damagetexture","DamageSampler"),("TintPaletteTex","TintPaletteSampler"),
        ("EnvironmentTex","EnvironmentSampler"),("PlateBgTex","PlateBgSampler"),
        ("PlateBgBumpTex","PlateBgBumpSampler"),("FontTexture","FontSampler"),
        ("FontNormalMap","FontNormalSampler"),("AnisoNoiseSpecTex","AnisoNoiseSpecSampler"),
        ("DiffuseTexture_layer0","TextureSampler_layer0"),("DiffuseTexture_layer1","TextureSampler_layer1"),
        ("DiffuseTexture_layer2","TextureSampler_layer2"),("DiffuseTexture_layer3","TextureSampler_layer3"),
        ("BumpTexture_layer0","BumpSampler_layer0"),("BumpTexture_layer1","BumpSampler_layer1"),
        ("BumpTexture_layer2","BumpSampler_layer2"),("BumpTexture_layer3","BumpSampler_layer3"),
        ("heightMapTextureLayer0","heightMapSamplerLayer0"),("heightMapTextureLayer1","heightMapSamplerLayer1"),
        ("heightMapTextureLayer2","heightMapSamplerLayer2"),("heightMapTextureLayer3","heightMapSamplerLayer3"),
        ("lookupTexture","lookupSampler"),("heightTexture","heightSampler"),
        ("NormalTexture","NormalSampler"),("DetailNormalTexture","DetailNormalSampler"),
        ("DetailNormal2Texture","DetailNormal2Sampler"),("DetailDensityTexture","DetailDensitySampler"),
        ("DetailDensity2Texture","DetailDensity2Sampler"),("DensityTexture","DensitySampler"),
        ("DepthMapTexture","DepthMapTexSampler"),("DepthTexture","DepthSampler"),
        ("DiffuseRampTexture","DiffuseRampTextureSampler"),("SpecularRampTexture","SpecularRampTextureSampler"),
        ("FlowTexture","FlowSampler"),("FoamTexture","FoamSampler"),("FogTexture","FogSampler"),
        ("FurMaskTex","FurMaskSampler"),("ComboHeightTexFur01","ComboHeightSamplerFur01"),
        ("ComboHeightTexFur23","ComboHeightSamplerFur23"),("ComboHeightTexFur45","ComboHeightSamplerFur45"),
        ("ComboHeightTexFur67","ComboHeightSamplerFur67"),("MirrorCrackTexture","gMirrorCrackSampler"),
        ("SfxWindTexture3D","SfxWindSampler3D"),("SnowTex","SnowSampler"),("SnowTex0","SnowSampler0"),
        ("SnowTex1","SnowSampler1"),("StippleTexture","StippleSampler"),("VolumeTex","VolumeSampler"),
        ("WrinkleMaskTexture_0","WrinkleMaskSampler_0"),("WrinkleMaskTexture_1","WrinkleMaskSampler_1"),
        ("WrinkleMaskTexture_2","WrinkleMaskSampler_2"),("WrinkleMaskTexture_3","WrinkleMaskSampler_3"),
        ("WrinkleMaskTexture_4","WrinkleMaskSampler_4"),("WrinkleMaskTexture_5","WrinkleMaskSampler_5"),
        ("WrinkleTexture_A","WrinkleSampler_A"),("WrinkleTexture_B","WrinkleSampler_B"),
        ("distanceMap","distanceMapSampler"),("ditherTex","ditherSampler"),
        ("grassTexture0","TextureGrassSampler"),("highDetailNoiseTex","highDetailSampler"),
        ("moonTex","moonSampler"),("noiseTex","NoiseSampler"),("noiseTexture","NoiseSampler"),
        ("perlinNoiseRT","perlinSampler"),("starFieldTex","starFieldSampler"),("texture","textureSamp"),
    ];

    /// <summary>
    /// These pairs are appended after the Gen9 pairs in the same dictionary, so their texture names
    /// must not repeat any texture name in that list. For example, lyr0DiffuseTex resolves to the
    /// hash of TextureSampler_layer0.
    /// </summary>
    private static readonly (string Texture, string Sampler)[] Rdr2TextureParameterPairs =
    [
        ("lyr0DiffuseTex","TextureSampler_layer0"), ("lyr1DiffuseTex","TextureSampler_layer1"),
        ("lyr0NormalTex","BumpSampler_layer0"), ("lyr1NormalTex","BumpSampler_layer1"),
        ("dirtDiffuseTex","DirtSampler"),
    ];

    /// <summary>
    /// This is an iterator, so the resource is only opened when Register enumerates it, and it is
    /// disposed when the enumeration ends.
    /// </summary>
    private static IEnumerable<string> Rdr2Names()
    {
        var asm = typeof(ModelNames).Assembly;
        // The name must match the embedded resource's manifest name exactly. Any mismatch returns
        // null rather than throwing.
        using var stream = asm.GetManifestResourceStream("RPFView.Models.Rdr2ShaderNames.txt");
        // A missing resource yields no names, so registration still finishes with the built-in
        // lists alone.
        if (stream == null) yield break;
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Blank lines and lines whose first character is '#' are skipped. Lines are not
            // trimmed, so a line holding only spaces, or one with spaces before '#', is returned
            // as written.
            if (line.Length > 0 && line[0] != '#') yield return line;
        }
    }

    /// <summary>
    /// These are texture-style names rather than sampler names. None of them appears in either pair
    /// list, so ToLegacyTextureParameter returns their hashes unchanged.
    /// </summary>
    internal static readonly HashSet<uint> Rdr2NonDiffuseSamplers = new(Hashes(
        "controlTextureTex","controlTextureTexA","controlTextureTexB","controlTextureTexC",
        "liveryControlTex","vehTintPaletteTex","dirtNoiseTex","aoTextureTex",
        "lyr0MaterialATex","lyr0MaterialBTex","lyr1MaterialATex","lyr1MaterialBTex",
        "SpecularTex2","DetailTexArrayN"));

    /// <summary>
    /// The dictionary is keyed by texture hash and holds sampler hashes. It must be declared after
    /// both pair arrays, because a static initializer that reads a field not yet initialized sees
    /// null and throws during type initialization.
    /// </summary>
    private static readonly Dictionary<uint, uint> Gen9TextureParameters =
        Gen9TextureParameterPairs.Concat(Rdr2TextureParameterPairs).ToDictionary(
            p => Jenkins.Hash(p.Texture), p => Jenkins.Hash(p.Sampler));

    /// <summary>
    /// An unknown hash is returned as it came in, so calling this on a hash that is already a
    /// sampler hash is harmless. For example, the hash of "DiffuseTex" becomes the hash of
    /// "DiffuseSampler", while the hash of "DiffuseSampler" comes back unchanged.
    /// </summary>
    public static uint ToLegacyTextureParameter(uint gen9Hash)
        => Gen9TextureParameters.GetValueOrDefault(gen9Hash, gen9Hash);

    /// <summary>
    /// Reading Value forces the one-time Register call. The count it produces is discarded, so
    /// callers use this only for its side effect, and repeated calls cost nothing.
    /// </summary>
    public static void EnsureRegistered() => _ = s_registration.Value;

    /// <summary>
    /// Register does no de-duplication of its own. Names found in several lists, such as
    /// DiffuseSampler, reach the list more than once before the single AddRange call.
    /// </summary>
    private static int Register()
    {
        // The capacity only covers the first four AddRange calls. The list grows past it once the
        // ped names, pairs and resource lines are added.
        var all = new List<string>(ShaderNames.Length * 2 + ParameterNames.Length + CommonBoneNames.Length);
        all.AddRange(ShaderNames);
        // For example, "default" is also added as "default.sps", which doubles the shader count in
        // the capacity estimate above.
        all.AddRange(ShaderNames.Select(s => s + ".sps"));
        all.AddRange(ParameterNames);
        all.AddRange(CommonBoneNames);
        // Enumerating this adds the 4,900 generated names worked out in PedDrawableNames.
        all.AddRange(PedDrawableNames());
        // Both the texture and the sampler name of each pair are flattened in, so either hash can
        // be resolved back to text.
        all.AddRange(Gen9TextureParameterPairs.SelectMany(p => new[] { p.Texture, p.Sampler }));
        all.AddRange(Rdr2TextureParameterPairs.SelectMany(p => new[] { p.Texture, p.Sampler }));
        // Fully enumerating this opens and closes the embedded resource here, inside the Lazy's
        // single run.
        all.AddRange(Rdr2Names());
        // The vehicle palette binding is looked up by this name (VehicleTint.PaletteOf), so its hash
        // must resolve to it whether or not the RDR2 name list holds it.
        all.Add(VehicleTint.PaletteParameter);
        // The return value of the shared table's AddRange becomes the Lazy's cached value.
        return HashNames.Shared.AddRange(all);
    }

    /// <summary>
    /// Generates names from fixed component, suffix and prop lists rather than reading them from
    /// data. Each index from 0 to 99 gives 12 × 3 = 36 component names plus 13 prop names, so 49
    /// per index and 4,900 in total.
    /// </summary>
    private static IEnumerable<string> PedDrawableNames()
    {
        string[] components = ["head","berd","hair","uppr","lowr","hand","feet","teef","accs",
                               "task","decl","jbib"];
        string[] suffixes = ["u","r","m"];
        string[] props = ["head","eyes","ears","mouth","lhand","rhand","lwrist","rwrist","hip",
                          "lfoot","rfoot","ph_lhand","ph_rhand"];
        // The D3 format pads the index to three digits, so 7 gives "007" and 99 gives "099".
        // Indices of 100 and above would need a larger loop bound.
        for (int i = 0; i < 100; i++)
        {
            // For example, with i = 7, component "head" and suffix "u", this yields "head_007_u".
            foreach (var c in components) foreach (var s in suffixes)
                yield return $"{c}_{i:D3}_{s}";
            // For example, with i = 7 and prop "lhand", this yields "p_lhand_007".
            foreach (var p in props)
                yield return $"p_{p}_{i:D3}";
        }
    }

    /// <summary>
    /// The hashes come back in the same order as the names, which keeps DiffuseFallbacks in its
    /// listed order. The params array lets the field initializers pass names inline.
    /// </summary>
    private static uint[] Hashes(params string[] names) => names.Select(n => Jenkins.Hash(n)).ToArray();

}
