/*
 * Holds built-in name strings as whitespace-separated word lists and exposes them as one flat,
 * lazily produced sequence of single tokens. Two large raw-string constants and a themed array of
 * raw-string groups make up the data. The Enumerate method is the only public entry point. It
 * chains the themed groups first, then the schema list, then the common-value list, and splits
 * each one into words. Entries are kept exactly as written. Nothing is removed or merged, so the
 * same token can come out more than once (for example "name" sits in groups A, B and M), and
 * tokens that differ only by case stay separate.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPFView.Meta.Names;

/// <summary>
/// Catalogue of name-table entries lifted from the verified XML schemas plus a
/// curated set of widely-recognized GTA V common values.
/// </summary>
internal static class BuiltInNames
{
    // Newline-separated to keep each group's "where did this come from" trail intact
    // and make future hand-edits line-granular.
    private const string VerifiedSchemaNames = """
        AABB AET_Interesting AET_Threatened AET_Threatening AFF_POOR APF_UPPERBODYONLY AP_HIGH AP_LOW AP_MEDIUM AT_DRB AT_DWD
        AT_FRG AT_TXD AbsoluteIntensityEnabled AccelGrid AccelGridNodeIndices ActivateVehicleSiren AddList Adjustment Affluence
        AggressiveVehicleDriving Ai Aiming Allow AllowAnimatedDeadFall AllowDriverLockOnToAmbientPeds AllowInvestigation
        AlphabeticOffset AmbulanceShouldRespondTo Amplitude AnimStreamingBase AnimatedDeadFallSet Armoured Army AssetName
        AutoJunctionAdjustments AutoOpenCloseRateTaper AutoOpenCosineAngleBetweenThreshold AutoOpenRadiusModifier AutoOpenRate
        AutoOpenVolumeOffset AutoOpensForAllVehicles AutoOpensForLawEnforcement AutoOpensForMPPlayerPedsOnly AutoOpensForMPVehicleWithPedsOnly
        AutoOpensForSPPlayerPedsOnly AutoOpensForSPVehicleWithPedsOnly BF_ALLOW_CONFRONT_FOR_TERRITORY_REACTIONS BF_BOOST_BRAVERY_IN_GROUP
        BF_COWARDLY_FOR_SHOCKING_EVENTS BICYCLE BONETAG_L_CALF BONETAG_L_FINGER22 BONETAG_L_FOOT BONETAG_L_FOREARM BONETAG_L_HAND
        BONETAG_L_THIGH BONETAG_L_UPPERARM BONETAG_PELVIS BONETAG_ROOT BONETAG_R_CALF BONETAG_R_FINGER22 BONETAG_R_FOOT
        BONETAG_R_FOREARM BONETAG_R_HAND BONETAG_R_THIGH BONETAG_R_UPPERARM BONETAG_SPINE0 BONETAG_SPINE1 BONETAG_SPINE2
        BONETAG_SPINE3 BONETAG_TAIL1 BONETAG_TAIL2 Bias BlendDuration BlendOutDelta BloomMax BodyWrithe Bound Brake BreakableByVehicle
        BreakingImpulse CARGOBOB_LEFT_REAR_ROTOR_CAMERA__CycleToOpenRaces CAmbientPedModelVariations CDoorTuningFile CExplosionInfoManager
        CExtensionDefDoor__Staatsbeamte CJunctionTemplateArray CLightAttrDef__Kevs COLLAR CONTENTS_PEDS CPedSelectionSet__Przedmioty
        CProceduralInfo CPtFxAssetDependencyInfo CPtFxAssetInfoMgr CScenarioPointGroup CScenarioPointManifest CScenarioPointRegion
        CScenarioPointRegionDef CStreamingRequestRecord CVfxVehicleInfo CVfxVehicleInfoMgr Calculation__OceanFoamIntensity
        CamDir CamPos CapsuleHalfHeight CapsuleHalfWidth CapsuleLen CapsuleZOffset CatchFall CellDimX CellDimY ChainingGraph
        Chains Chances CharacterLight Chase CheckCrossedArrivalPlane Chumash_14_Cops__Landes City_Weeds_01__E439A5B ClipSetId
        ClipSets ClusterSphere Clusters CollisionData CollisionRadius CommonAddSets CommonSets CompRestrictions Constraints
        Contact Cops Cover_FirstPerson_Wpn_ShotgunSawnoff__TinyPink01 Crimes CustomTriggerBox DSP_NORMAL DeadBlendOutSet
        Decay Deceleration DefaultTexureIndex DelayDoorClosingForPlayer DensityRange Difficulty DiffuseMapName DirectionalLightMultiplier
        DisableDirectionalLighting DisableHighQualityDof DistanceRange DontCloseWhenTouched DrawableId DrawableIndex Duration
        EVehicleModelColorMetallic_1 EVehicleModelColorMetallic_2 EVehicleModelColorMetallic_3 EVehicleModelColorMetallic_4
        EVehicleModelColorMetallic_5 EVehicleModelColorMetallic_6 EVehicleModelColorMetallic_7 EVehicleModelColorMetallic_8
        EVehicleModelColorMetallic_9 EVehicleModelColorMetallic_normal EdgeIds Edges Electrocute EnabledByDefault EntityMayNotAlwaysExist
        EntityOverrides EntityPosition EntityType Entrances Entries EqualizeAmount ErrorThreshold EventsInRadiusTriggerDisputes
        ExposurePush ExtendedRange FallToKnees Falling Female Fight Flinch FogOfWar FontColor FontExtents FontOutlineMinMaxDepth
        Forces FreezeReflectionMap Frequency GenericWeaponType GetupSet GroundColor GroupId GroupNames Groups HIGH_HEELS
        HasIncomingEdges HasOutgoingEdges HeadLook Heading HeadingLimits HealthBar Helis HighPriority Id Idle IdleTransitionBlendOutTime
        IdleTransitions IgnoreLoitering IgnoreMaxInRange IgnoreOpenDoorTaskEdgeLerp IgnorePavementChecks IgnoreThreatsIfLosNotClear
        IgnoreWeatherRestrictions Impulses InWater IntensityVar InteriorNames IsFontOutlineEnabled LODLights LandVehicleOnArrival
        Landing Layers LensArtefactMultiplier LifeTime Lifetime LightFadeDistanceMult LightShadowFadeDistanceMult LightSpecularFadeDistMult
        LightVolumetricFadeDistanceMult LoadOut LoadSavePoints LockType LodMultHD LodMultLod LodMultOrphanedHD LodMultSLod1
        LodMultSLod2 LodMultSLod3 LodMultSLod4 LookUps MassMultiplier MaxAngle MaxCellX MaxCellY MaxDistance MaxIntensity
        MaxLettersOnPlate MaxScale MaxScaleZ MaxSpeed MaxSteps MaxTime MaxTintPalette MaxValue MaxXRotation MaxYRotation
        MaxZOffset MaxZRotation MemoryGroup MicroMovementsFreqH MicroMovementsFreqV MicroMovementsScaleH MicroMovementsScaleV
        MinCellX MinCellY MinDistance MinScale MinScaleZ MinTime MinTintPalette MinValue MinVelocity MinXRotation MinYRotation
        MinZOffset MinZRotation ModelId ModelSetId ModelToTuneMapping Modes MoveBlendRatio MoveFollowMaster MoveIntoVehicleAsPassenger
        MovementClipSetId MovementModeUnholsterData MovementModes Moving MustUse MyPoints NamedTuningArray NavMesh NavMode
        NavSpeed Nearby NewStyle NoSpawn NoVehicleSpawnMaxDistance NodeIndexFrom NodeIndexTo Nodes NormalMapName NumRandomChar
        NumericOffset OnlySpawnInSameInterior OpenDoor Optimal OwnerName PARTITION_2 POLICE_SCANNER_COLOUR_beige POLICE_SCANNER_COLOUR_black
        POLICE_SCANNER_COLOUR_blue POLICE_SCANNER_COLOUR_brown POLICE_SCANNER_COLOUR_graphite POLICE_SCANNER_COLOUR_green
        POLICE_SCANNER_COLOUR_grey POLICE_SCANNER_COLOUR_orange POLICE_SCANNER_COLOUR_pink POLICE_SCANNER_COLOUR_red POLICE_SCANNER_COLOUR_silver
        POLICE_SCANNER_COLOUR_white POLICE_SCANNER_COLOUR_yellow POLICE_SCANNER_PREFIX_bright POLICE_SCANNER_PREFIX_dark
        POLICE_SCANNER_PREFIX_light PROCOBJ_ALIGN_OBJ PROCOBJ_CAST_SHADOW PROCOBJ_IS_FLOATING PROCOBJ_NETWORK_GAME PROCOBJ_USE_SEED
        PROCPLANT_CAMERADONOTCULL PROCPLANT_FURGRASS PROCPLANT_GROUNDSCALE1VERT PROCPLANT_LOD0 PROCPLANT_LOD1 PROCPLANT_LOD2
        PROCPLANT_NOGROUNDSKEW_LOD0 PROCPLANT_NOGROUNDSKEW_LOD1 PROCPLANT_NOGROUNDSKEW_LOD2 PROCPLANT_NOSHADOW PROCPLANT_UNDERWATER
        Parachuting Passive PedModelSetNames PedPersonalities PedScale Penalty PhaseTimings Pitch PitchChangeRate PitchLimits
        PitchOffset PlantTag PositionOffset PreciseUseTime Probe Probes PromoteToHDList PropRestrictions Pursue RADIO_GENRE_CLASSIC_HIPHOP
        RADIO_GENRE_CLASSIC_ROCK RADIO_GENRE_COUNTRY RADIO_GENRE_DANCE RADIO_GENRE_JAZZ RADIO_GENRE_LEFT_WING_TALK RADIO_GENRE_MEXICAN
        RADIO_GENRE_MODERN_HIPHOP RADIO_GENRE_MODERN_ROCK RADIO_GENRE_MOTOWN RADIO_GENRE_OFF RADIO_GENRE_POP RADIO_GENRE_PUNK
        RADIO_GENRE_REGGAE RADIO_GENRE_RIGHT_WING_TALK RADIO_GENRE_SURF RPF_FILE_PRE_INSTALL RadiusScale RandomCharOffset
        ReflectionLodRangeEnd ReflectionLodRangeStart ReflectionSLodRangeEnd ReflectionSLodRangeStart RegionDefs Relaxation
        RemoveList RequiredIMapNames Reserved Restriction Restrictions Roads Roll RotationLimitAngle SAT_BULLET_TIME SAT_NONE
        SCENARIO_POP_STREAMING_NORMAL SF_HOT_PERSON SF_JEER_AT_HOT_PED SLOD_HUMAN SLOD_KEEP_LOWEST SLOD_NULL SP_STATS_DISPLAY_LIST_FILE
        SP_STATS_UI_LIST_FILE SSAOLightInten ScaleRangeXYZ ScaleRangeZ ScaleVariationXY ScaleVariationZ ScaleXY ScaleZ ScenarioPoints
        Seats ShortRange Shot Shots ShouldLatchShut Situations Sonar SpaceOffset SpawnedPedIsArrestable SpecificallyPreventArtPoints
        Spheres StaggerFall StationaryReactions StayUpright StdDoorOpenBothDir StdDoorOpenNegDir StdDoorRotDir Stiffness
        StillToSitPedalGearApproachRate StreamingName Swat TB_COLD TB_WARM TS_LOW TargetOffset TargetRadius TaskMessage
        TechSavvy Teeter TextLabel TextureDictID TextureId TextureIndex TextureKey TextureSetName Textures Tiles Timers
        TorqueAngularVelocityLimit TrafficLightLocations Transitions TriggerBoxMinMax TuningName Turn TypeNames Underwater
        UnholsterClipData UnholsterClipSetId UnholsterClips UpperBodyFeatheredLeanEnabled UpperBodyShadowExpressionEnabled
        UseAutoOpenTriggerBox UseLeftHandIk UseSearchlight UseVehicleFrontForArrival UseWeaponAnimsForGrip UserData1 UserData2
        VEHICLEEXTRAS_FILE VEHICLE_RESPONSE_ARMY_BASE VEHICLE_RESPONSE_COUNTRYSIDE Variations VehicleModelSetNames VehicleScale
        VersionNumber Walking WantedLevel1 WantedLevel2 WantedLevel3 WantedLevel4 WantedLevel5 WaterReflectionFarClip Weak
        WeaponAccuracy WeaponAnimations WeaponClipFilterId WeaponClipSetId WeaponImpulseMultiplier Wearing Weights Wheels
        WindBendScale WindBendVariation aExplosionTagData aabb activeChangesetConditions aircraftDownwashPtFxDist aircraftDownwashPtFxEnabled
        aircraftDownwashPtFxNameDefault aircraftDownwashPtFxNameDirt aircraftDownwashPtFxNameFoliage aircraftDownwashPtFxNameSand
        aircraftDownwashPtFxNameWater aircraftDownwashPtFxRange aircraftDownwashPtFxSpeedEvoMax aircraftDownwashPtFxSpeedEvoMin
        aircraftSectionDamageSmokePtFxEnabled aircraftSectionDamageSmokePtFxName aircraftSectionDamageSmokePtFxRange aircraftSectionDamageSmokePtFxSpeedEvoMax
        aircraftSectionDamageSmokePtFxSpeedEvoMin areas athFxListHash audioColor audioColorHash audioPrefix audioPrefixHash
        bAllowUnderwaterExplosion bAppliesContinuousDamage bApplyVehicleEMP bApplyVehicleSlick bApplyVehicleSlowdown bApplyVehicleTyrePop
        bCanApplyRealDamage bCanSetPedOnFire bCanSetPlayerOnFire bCanTurnRightOnRedLight bDamageObjects bDamageVehicles
        bFaceAndBodyAreMerged bForceNonTimedVfx bForcePetrolTankDamage bForceVehicleExplosion bFoundFaceAnimation bIgnoreExplodingEntity
        bIgnoreRatioCheckForFire bIsSmokeGrenade bLeftLaneIsAheadOnly bNoOcclusion bOnlyAffectsLivePeds bOverrideFaceAnimation
        bPostProcessCollisionsWithNoForce bPreventWaterExplosionVFX bRightLaneIsRightOnly bStatic bSuppressCrime bUseDistanceDamageCalc
        bValidForPlayBack bValue backfirePtFxEnabled backfirePtFxName backfirePtFxRange blurType boatBowPtFxEnabled boatBowPtFxForwardName
        boatBowPtFxKeelEvoMax boatBowPtFxKeelEvoMin boatBowPtFxRange boatBowPtFxReverseName boatBowPtFxReverseOffset boatBowPtFxScale
        boatBowPtFxSpeedEvoMax boatBowPtFxSpeedEvoMin boatEntryPtFxEnabled boatEntryPtFxName boatEntryPtFxRange boatEntryPtFxScale
        boatEntryPtFxSpeedEvoMax boatEntryPtFxSpeedEvoMin boatLowLodWakePtFxEnabled boatLowLodWakePtFxName boatLowLodWakePtFxRangeMax
        boatLowLodWakePtFxRangeMin boatLowLodWakePtFxScale boatLowLodWakePtFxSpeedEvoMax boatLowLodWakePtFxSpeedEvoMin boatPropellerPtFxBackwardSpeedEvoMax
        boatPropellerPtFxBackwardSpeedEvoMin boatPropellerPtFxDepthEvoMax boatPropellerPtFxDepthEvoMin boatPropellerPtFxEnabled
        boatPropellerPtFxForwardSpeedEvoMax boatPropellerPtFxForwardSpeedEvoMin boatPropellerPtFxName boatPropellerPtFxRange
        boatPropellerPtFxScale boatWashPtFxEnabled boatWashPtFxName boatWashPtFxRange boatWashPtFxScale boatWashPtFxSpeedEvoMax
        boatWashPtFxSpeedEvoMin cAnimCompressionFile cAnimExportCtrlSpecFile cFaceExportCtrlSpecFile cHandle cRemoveBoneNameList
        cRenderTargetName cSceneName camShake camShakeName camShakeRollOffScaling centerAndRadius childName children chrome
        colorName damageAtCentre damageAtEdge damageAtMid damageMultiplier decayFactor directedLifeTime directedWidth endRadius
        enforceLsnSorting engineDamagePtFxEnabled engineDamagePtFxHasPanel engineDamagePtFxHasRotorEvo engineDamagePtFxNoPanelName
        engineDamagePtFxPanelOpenName engineDamagePtFxPanelShutName engineDamagePtFxRange engineDamagePtFxSpeedEvoMax engineDamagePtFxSpeedEvoMin
        engineStartupPtFxEnabled engineStartupPtFxName engineStartupPtFxRange executionConditions exhaustPtFxCutOffSpeed
        exhaustPtFxEnabled exhaustPtFxName exhaustPtFxRange exhaustPtFxScale exhaustPtFxSpeedEvoMax exhaustPtFxSpeedEvoMin
        exhaustPtFxTempEvoMax exhaustPtFxTempEvoMin exhaustPtFxThrottleEvoOnGearChange explodeAttachEntityWhenFinished fAngleFromCenter
        fConeAngle fCoronaIntensity fCoronaSize fCoronaZBias fCycleDuration fCycleOffset fDirtLevel fDuration fExponentialFallOff
        fFallOff fFarDrawDistance fHeight fInnerConeAngle fIntensity fLifeTime fMapLodScale fNearDrawDistance fNextSpawnAttemptDelay
        fOffset fOrientation fPhaseOffset fPitch fRadius fRagdollForceModifier fRoll fSearchDistance fSelfForceModifier
        fShadowBlur fStartTime fStoppingDistance fSubtitleDuration fTransitionInDuration fTransitionOutDuration fValue fVolumeIntensity
        fVolumeSizeScale fWidth faceAnimationNodeName faceAttributesFilename fadeInTime fadeOutTime forceFactor iAttachBoneHash
        iAttachParentId iComponent iDrawable iFlags iInterior iLanguageID iLeftFilterLanePhase iLightProperty iLightType
        iLivery iLivery2 iNumEntrances iNumJunctionNodes iNumPhases iNumTrafficLightLocations iOverlayType iPhase iPosX
        iPosY iPosZ iProbability iRadius iRequiredIMapId iScenarioGroup iSpecularColour iTexture iTimeTillPedLeaves iTransitionIn
        iTransitionOut iType initSpeed installPartition isUnderwater leakPtFxEnabled leakPtFxOilName leakPtFxPetrolName
        leakPtFxRange leakPtFxSpeedEvoMax leakPtFxSpeedEvoMin lightColor loadCompletely matte metallic metallicID metals
        midRadius minorExplosion misfirePtFxEnabled misfirePtFxName misfirePtFxRange modelHashName mtlBangPtFxVehicleEvo
        mtlBangPtFxVehicleScale mtlScrapePtFxVehicleEvo mtlScrapePtFxVehicleScale networkPedModifier networkPlayerModifier
        overrideFaceAnimationFilename overturnedSmokePtFxAngleThresh overturnedSmokePtFxEnabled overturnedSmokePtFxEngineHealthThresh
        overturnedSmokePtFxName overturnedSmokePtFxRange overturnedSmokePtFxSpeedThresh pExtraBoneIds parentName patchFile
        pearlescent petrolTankFirePtFxName petrolTankFirePtFxRadius petrolTankFirePtFxRange petrolTankFirePtFxSpeedEvoMax
        petrolTankFirePtFxSpeedEvoMin planeAfterburnerPtFxEnabled planeAfterburnerPtFxName planeAfterburnerPtFxRange planeAfterburnerPtFxScale
        planeDamageFirePtFxEnabled planeDamageFirePtFxName planeDamageFirePtFxRange planeDamageFirePtFxSpeedEvoMax planeDamageFirePtFxSpeedEvoMin
        planeGroundDisturbPtFxDist planeGroundDisturbPtFxEnabled planeGroundDisturbPtFxNameDefault planeGroundDisturbPtFxNameDirt
        planeGroundDisturbPtFxNameFoliage planeGroundDisturbPtFxNameSand planeGroundDisturbPtFxNameWater planeGroundDisturbPtFxRange
        planeGroundDisturbPtFxSpeedEvoMax planeGroundDisturbPtFxSpeedEvoMin planeWingTipPtFxEnabled planeWingTipPtFxName
        planeWingTipPtFxRange planeWingTipPtFxSpeedEvoMax planeWingTipPtFxSpeedEvoMin plantInfos procObjInfos procTagTable
        ptFxName ptFxSpeedEvoMax ptFxSpeedEvoMin ptfxAssetDependencyInfos rage__cutfAudioObject__INDEPENDENCE_DLC_MOTORCYCLE
        rage__cutfCascadeShadowEventArgs rage__cutfFinalNameEventArgs rage__cutfObjectIdNameEventArgs rage__phVerletClothCustomBounds
        rimRadius shockingEventAudioRangeOverride shockingEventVisualRangeOverride specFresnel splashInPtFxEnabled splashInPtFxName
        splashInPtFxRange splashInPtFxSizeEvoMax splashInPtFxSpeedDownwardEvoMax splashInPtFxSpeedDownwardEvoMin splashInPtFxSpeedDownwardThresh
        splashInPtFxSpeedLateralEvoMax splashInPtFxSpeedLateralEvoMin splashOutPtFxEnabled splashOutPtFxName splashOutPtFxRange
        splashOutPtFxSizeEvoMax splashOutPtFxSpeedLateralEvoMax splashOutPtFxSpeedLateralEvoMin splashOutPtFxSpeedUpwardEvoMax
        splashOutPtFxSpeedUpwardEvoMin splashTrailPtFxEnabled splashTrailPtFxName splashTrailPtFxRange splashTrailPtFxSizeEvoMax
        splashTrailPtFxSpeedEvoMax splashTrailPtFxSpeedEvoMin splashWadePtFxEnabled splashWadePtFxName splashWadePtFxRange
        splashWadePtFxSizeEvoMax splashWadePtFxSpeedRiverEvoMax splashWadePtFxSpeedRiverEvoMin splashWadePtFxSpeedVehicleEvoMax
        splashWadePtFxSpeedVehicleEvoMin tracks typeFile uAvailableInMpSp uHourFlags uLightFlags vColour vCorners vDirection
        vInitialBoneOffset vInitialBoneRotation vJunctionMax vJunctionMin vJunctionNodePositions vLocation vNodePosition
        vPosition vPositionAndDirection vRotationQuaternion vStartPosition vfxTagHashName vfxVehicleInfos wheelBurnoutPtFxFricMult
        wheelBurnoutPtFxTempMult wheelBurstPtFxName wheelBurstPtFxRange wheelDisplacementPtFxDispMult wheelFirePtFxName
        wheelFirePtFxRange wheelFirePtFxSpeedEvoMax wheelFirePtFxSpeedEvoMin wheelFrictionPtFxFricMult wheelGenericDecalSet
        wheelGenericPtFxSet wheelGenericRangeMult wheelLowLodPtFxScale wheelName wheelPuncturePtFxName wheelPuncturePtFxRange
        wheelSkidmarkPressureMult wheelSkidmarkRearOnly wheelSkidmarkSlipMult wheelVariation wreckedFire2OffsetPos wreckedFire2PtFxDurationMax
        wreckedFire2PtFxDurationMin wreckedFire2PtFxEnabled wreckedFire2PtFxName wreckedFire2PtFxRadius wreckedFire2UseOverheatBone
        wreckedFire3OffsetPos wreckedFire3PtFxDurationMax wreckedFire3PtFxDurationMin wreckedFire3PtFxEnabled wreckedFire3PtFxName
        wreckedFire3PtFxRadius wreckedFire3UseOverheatBone wreckedFirePtFxDurationMax wreckedFirePtFxDurationMin wreckedFirePtFxEnabled
        wreckedFirePtFxName wreckedFirePtFxRadius zones
        """;

    // ---------------------------------------------------------------------
    // Curated GTA V-side common value names. Station identifiers, animation
    // group / dictionary names, vehicle position tokens, walk-style names,
    // and named-area-of-incident values seen across the RPF archive corpus.
    // ---------------------------------------------------------------------
    private const string CommonValueNames = """
        AIM_GRIP_DRIVEBY AIRPORT_BUS AIRPORT_PLANES AIRPORT_PLANES_SMALL AIRWORKERS ALAMO_PLANES AMANDA AMANDA_PVG AMBIENT_GANG_BALLAS
        AMBIENT_GANG_CULT AMBIENT_GANG_FAMILY AMBIENT_GANG_HILLBILLY AMBIENT_GANG_LOST AMBIENT_GANG_MARABUNTE AMBIENT_GANG_MEXICAN
        AMBIENT_GANG_SALVA AMBIENT_GANG_WEICHENG AMBIENT_WALK_VARIATION_F_SAD_A AMMUNATION ANIMAL_BOAR ANIMAL_CAT ANIMAL_CHICKENHAWK
        ANIMAL_CORMORANT ANIMAL_COW ANIMAL_COYOTE ANIMAL_CROW ANIMAL_DEER ANIMAL_DOG_PUG ANIMAL_DOG_RETRIEVER ANIMAL_DOG_ROTTWEILER
        ANIMAL_DOG_SHEPHERD ANIMAL_DOG_SMALL ANIMAL_DOG_WESTY ANIMAL_DOLPHIN ANIMAL_FISH ANIMAL_GULL ANIMAL_HEN ANIMAL_MOUNTAIN_LION
        ANIMAL_ORCA ANIMAL_PARAMS_BOAR ANIMAL_PARAMS_CHIMP ANIMAL_PARAMS_COYOTE ANIMAL_PARAMS_DOG_ROTTWEILER ANIMAL_PARAMS_ELK
        ANIMAL_PARAMS_MOUNTAIN_LION ANIMAL_PIG ANIMAL_PIGEON ANIMAL_RABBIT ANIMAL_RAT ANIMAL_SHARK ANIMAL_SHARK_HAMMERHEAD
        ANIMAL_SHARK_TIGER ANIMAL_STINGRAY ANIMAL_WHALE ANIM_GROUP_GESTURE_F_GENERIC ANIM_GROUP_GESTURE_M_GENERIC ANIM_GROUP_REACTION_GUNFIRE_INTRO
        ANIM_GROUP_REACTION_GUNFIRE_INTRO_V1 ANIM_GROUP_REACTION_GUNFIRE_INTRO_V2 ANIM_GROUP_REACTION_GUNFIRE_RUNS ANIM_GROUP_REACTION_GUNFIRE_RUNS_V1
        ANIM_GROUP_REACTION_GUNFIRE_RUNS_V2 ANIM_GROUP_VISEMES_F_LO ANIM_GROUP_VISEMES_M_HI ANIM_GROUP_VISEMES_M_LO ARMY_FITNESS
        ARMY_GUARD ATTRACT_PAP A_F_Y_BEVHILLS_03_R2PVG A_F_Y_BUSINESS_01_R2PVG A_M_M_HILLBILLY_02_R2PVG Agatha AmbientPUSH
        BARNYARD_PERCEPTION BASKETBALL_HANGOUT BEACH BEACH_BUM BEACH_MODDED_DLC_1 BEACH_MODDED_DLC_2 BEACH_PARTY_CARS BEACH_YOUNG
        BEACH_YOUNG_FEMALE BEACH_YOUNG_SUNBATHE BESRA_DLC_PLANE BEV_HILLS_FEMALE BICYCLE_ALL BICYCLE_ROAD BIKER_GANG BIKE_BEACH
        BIRD_PERCEPTION BLIZZARD BLOOD_POOL_POROUS BLOOD_SPLATTERS BOATS_IDLE BOATS_LUXURY BOATS_SALTON BOAT_TRAILER BOUNCER
        BOUNCER_DLC BRUCIE BS_AI BS_ANIMAL BS_COUGAR BS_DOG BS_DOG_RETRIEVER BS_FRANKLIN BS_MICHAEL BS_TREVOR BUM_MALE BUSINESSMEN
        BUSINESSMEN_CARS BUSINESS_DLC_MOTORCYCLE_MODDED BUSINESS_DLC_SPORTS_MODDED_1 BUSINESS_DLC_SPORTS_MODDED_2 BUS_DRIVER
        BUS_STOP BothArms_filter Bumsfemale Bumsmale CADDIE CAMPER_FEMALE CAMPER_MALE CARS_CONSTRUCTION CARS_OJ_RACE_RIDGE
        CARS_STATION_WAGON CARS_TOURIST CAR_BOAT_TRAILER CELEB CH3_06_water CHENG_PVG CHINESE2_HILLBILLIES CHOPSHOP CITY_BUS
        CLIP_SET_ID_INVALID CLUB_DANCE_FEMALE CLUB_DANCE_MALE CLUB_DLC_FEMALE CLUB_DLC_MALE CLUB_ROCK_FEMALE CLUB_ROCK_MALE
        COASTGUARD_BOAT CODE_HUMAN_MEDIC_KNEEL CONSTRUCTION_VANS CONST_DRILL CS1_railwayB_tunnel CULT CUSTOM_streetlight
        CYCLIST CanyonCliffs CanyonCliffs_Start Carpark_MP_exit Chinese2_Lunch Chumash_14_Bikers Chumash_14_Cops Chumash_14_Hookers
        Chumash_14_Vagos Cinema_Downtown Cinema_Morningwood Cinema_Textile City_Banks Countryside_Banks Cover_Wpn_Thrown_Grenade
        CriminalMale DEALERSHIP DEFAULT_NOBEHIND DEFAULT_NOSLIDE DEFAULT_PERCEPTION DELIVERY DELIVERY_VAN DEVIN DIRT_BIKE
        DOCKWORKERS DOCK_VEHICLES DOMESTIC_ANIMAL DREYFUSS DRUG_DEALERS DRUG_DEALERS_HARD DUDE_VAN DUNE_BUGGY Del_Perro_16_Bikers
        Del_Perro_16_Cops Del_Perro_16_Hookers Del_Perro_16_Vagos DomesticAnimal DowntownAlley_33_Bikers DowntownAlley_33_Cops
        DowntownAlley_33_Hookers DowntownAlley_33_Vagos EPSILON EXTRASUNNY E_Canals_22_Bikers E_Canals_22_Cops E_Canals_22_Hookers
        E_Canals_22_Vagos E_Cypress_05_Bikers E_Cypress_05_Cops E_Cypress_05_Hookers E_Cypress_05_Vagos E_Hollywood_39_Bikers
        E_Hollywood_39_Cops E_Hollywood_39_Hookers E_Hollywood_39_Vagos E_PaletoBay_10_Bikers E_PaletoBay_10_Cops E_PaletoBay_10_Hookers
        E_PaletoBay_10_Vagos E_Puerto_26_Bikers E_Puerto_26_Cops E_Puerto_26_Hookers E_Puerto_26_Vagos E_SandyShores_12_Bikers
        E_SandyShores_12_Cops E_SandyShores_12_Hookers E_SandyShores_12_Vagos E_Silverlake_40_Bikers E_Silverlake_40_Cops
        E_Silverlake_40_Hookers E_Silverlake_40_Vagos EastLS_BMX EastLS_Chopshop_35_Bikers EastLS_Chopshop_35_Cops EastLS_Chopshop_35_Vagos
        EastLS_Skatepark_36_Bikers EastLS_Skatepark_36_Cops EastLS_Skatepark_36_Hookers EastLS_Skatepark_36_Vagos Eclipse_32_Bikers
        Eclipse_32_Cops Eclipse_32_Hookers Eclipse_32_Vagos EcoFriendly EcoFriendly_Start ElBurro_Shed_38_Bikers ElBurro_Shed_38_Cops
        ElBurro_Shed_38_Hookers ElBurro_Shed_38_Vagos ElBurro_Wreck_37_Bikers ElBurro_Wreck_37_Cops ElBurro_Wreck_37_Hookers
        ElBurro_Wreck_37_Vagos FARMER FEMALE_GENERICCHEAPWORKER_R2PVG FEMALE_SouthGroup_R2PVG FIB_6 FIB_AIRPORT FIB_COMPUTER
        FIB_GROUP_1 FIB_GROUP_2 FIRETRUCK FIRE_RECOIL_DRIVEBY FISH_PERCEPTION FLIGHTLESS_BIRD FLIGHT_CAPABLE FOGGY FOREMAN
        FREEWAY Female_freemode_beach Female_freemode_business Female_freemode_business2 Female_freemode_hipster Female_freemode_independence
        Female_freemode_mpLTS Female_freemode_pilot Female_freemode_valentines Female_xmas Female_xmas2 FitnessFemale FitnessMale
        Forest Fort_Zancudo_Guards GAMEPLAY_EXPLOSION_SHAKE GANG_BALLAS GANG_BIKER GANG_BIKER_FEMALE GANG_FAMILY GANG_MEXGOON_R2PVG
        GANG_SALVA GANG_VAGOS GANG_VAGOS_FEMALE GENERAL_STREET_OLD GENERIC_RICH GET_OUT GOLF_COUNTRY GUARD_DOG GULL G_M_Y_SALVAGOON_01_R2PVG
        Garage_door GrapeseedAirstrip_07_Security Grapeseed_Planes Guards_At_Prison HAO_PVG HARMONY_MALL_MALE HEARSE HELI_PILOT
        HIKER HIKER_FEMALE HILLBILLY HIPPIE HIPPIE_MALE HIPSTER HIPSTER_DLC_MODDED_2 HOTEL Harmony_ChopShop_13_Bikers Harmony_ChopShop_13_Cops
        Harmony_ChopShop_13_Vagos Hippy INDEPENDENCE_DLC_MOTORCYCLE INDIAN INT_FULLAmbientmult_art INT_FullAmbientmult INT_NOdirectLight
        INT_NoAmbientmult INT_NoAmbientmult_art INT_garage JETSKI JIMMY_PVG KNIFE KORTZ_SECURITY LARGE_BOAT LARGE_CITY LARGE_MALE
        LAZLOW LESTER_PVG LIFEGUARD LIFEGUARD_HELI LIFEGUARD_QUAD LIGHTSreduceFALLOFF LIMO LODmult_global_reduce LOST_BIKERS
        LOST_HANGOUT LOWRIDERS LOWRIDERS_MODDED LSA_Planes LS_CUSTOMS_MODDED_MP LS_CUSTOMS_MODDED_SP LakesideSplash LakesideSplash_Start
        LightPollutionHills MALE_BRAVE_PVG MALE_GENERICCHEAPWORKER_R2PVG MALE_GENERICWORKER_R2PVG MALE_MARINE_R2PVG MALE_MERRYWEATHER_R2PVG
        MALE_SECURITY_R2PVG MARIACHI MARIACHI_CAR MECHANIC_CARS MECHANIC_CARS_LARGE MEDICAL MERRYWEATHER METHHEAD METRO_Tunnels_entrance
        MEXICAN_WORKER MIGRANT MIGRANTS MIGRANT_FEMALE MOLLY MOTORBIKE_OFF_ROAD MOTORBIKE_SPORT MOTOX_MALE MOUNTAIN_BIKE
        MPApartHigh MPApartHigh_palnning MP_F_Freemode MP_F_HTB_01 MP_POLICE2 MP_Police MP_STAT_MPSV_FLAGS_90 MP_casino_BACK_office
        MUSCLE_BEACH MUSCLE_CARS_MODDED MUSCLE_CARS_MODDED_2 MUSICIAN Male_freemode_beach Male_freemode_business Male_freemode_hipster
        Male_freemode_independence Male_freemode_mpLTS Male_freemode_pilot Male_freemode_valentines Male_xmas Male_xmas2
        MediumAverageWoman MichaelsDarkroom Mid_Seoul_24_Bikers Mid_Seoul_24_Cops Mid_Seoul_24_Hookers Mid_Seoul_24_Vagos
        Milton MinewardSpiral MinewardSpiral_Start MirrorPark_41_Bikers MirrorPark_41_Cops MirrorPark_41_Hookers MirrorPark_41_Vagos
        Morningwood_17_Bikers Morningwood_17_Cops Morningwood_17_Hookers Morningwood_17_Vagos Movie_Studio_Security NERVOUSRON_PVG
        NET_COMMON NET_UNCOMMON NEUTRAL NEW_tunnels NEW_tunnels_ditch NEW_tunnels_hole NMBS_BOAR_GETUPS NMBS_CAT_GETUPS
        NMBS_COUGAR_GETUPS NMBS_COW_GETUPS NMBS_COYOTE_GETUPS NMBS_CROW_DEAD NMBS_DEER_GETUPS NMBS_PIG_GETUPS NMBS_PUG_GETUPS
        NMBS_RABBIT_GETUPS NMBS_RETRIEVER_GETUPS NMBS_ROTTWEILER_GETUPS NMBS_SLOW_GETUPS NO_IK NO_coronas NO_streetAmbient
        NO_weather NOdirectLight NOrain N_W_Hollywood_31_Bikers N_W_Hollywood_31_Cops N_W_Hollywood_31_Hookers N_W_Hollywood_31_Vagos
        NewMicheal NewMicheal_night NewMicheal_upstairs NewMichealgirly NoAmbientmult OFFDUTY_EMT OVERCAST Observatory_Bikers
        OceanHighway_15_Bikers OceanHighway_15_Cops OceanHighway_15_Hookers OceanHighway_15_Vagos OldMediumMan OldMediumWoman
        OldPoorMan OldPoorWoman OldRichMan OldRichWoman PALETO PAPARAZZI PARK_VEHICLE PILOTSCHOOL_DLC_MODDED PLANE_COUNTRYSIDE
        PLANE_CROPS PLANE_WRECK PLANE_WRECK_DOG POLICE_BIKE POLICE_CAR POLICE_CAR_COUNTRY POLICE_FEMALE POLICE_GUARD POLICE_HELI
        POLICE_HIGHWAY POLICE_PEDS_CITY POLICE_POUND1 POLICE_POUND2 POLICE_POUND3 POLICE_POUND4 POLICE_POUND5 POLICE_RANGER
        POOLSIDE POOLSIDE_FEMALE POSTMAN POWER_WALKER PRISON PRISON_TOWERS PRIVATE_HELI PRIVATE_SECURITY PROP_HUMAN_ATM
        PROP_HUMAN_BBQ PROP_HUMAN_BUM_BIN PROP_HUMAN_BUM_SHOPPING_CART PROP_HUMAN_PARKING_METER PROP_HUMAN_SEAT_ARMCHAIR
        PROP_HUMAN_SEAT_BAR PROP_HUMAN_SEAT_BENCH PROP_HUMAN_SEAT_BENCH_ALL PROP_HUMAN_SEAT_BENCH_AND_BEER PROP_HUMAN_SEAT_BENCH_AND_BEER_AND_FOOD
        PROP_HUMAN_SEAT_BENCH_AND_COFFEE PROP_HUMAN_SEAT_BENCH_AND_COFFEE_AND_FOOD PROP_HUMAN_SEAT_BENCH_AND_FOOD PROP_HUMAN_SEAT_BENCH_ANY
        PROP_HUMAN_SEAT_BENCH_DRINK PROP_HUMAN_SEAT_BENCH_DRINK_BEER PROP_HUMAN_SEAT_BENCH_FOOD PROP_HUMAN_SEAT_BUS_STOP_WAIT
        PROP_HUMAN_SEAT_CHAIR PROP_HUMAN_SEAT_CHAIR_ALL PROP_HUMAN_SEAT_CHAIR_AND_BEER PROP_HUMAN_SEAT_CHAIR_AND_BEER_AND_FOOD
        PROP_HUMAN_SEAT_CHAIR_AND_COFFEE PROP_HUMAN_SEAT_CHAIR_AND_COFFEE_AND_FOOD PROP_HUMAN_SEAT_CHAIR_AND_FOOD PROP_HUMAN_SEAT_CHAIR_ANY
        PROP_HUMAN_SEAT_CHAIR_DRINK PROP_HUMAN_SEAT_CHAIR_DRINK_BEER PROP_HUMAN_SEAT_CHAIR_FOOD PROP_HUMAN_SEAT_CHAIR_MP_PLAYER
        PROP_HUMAN_SEAT_CHAIR_UPRIGHT PROP_HUMAN_SEAT_COMPUTER PROP_HUMAN_SEAT_DECKCHAIR PROP_HUMAN_SEAT_DECKCHAIR_ANY PROP_HUMAN_SEAT_STRIP_WATCH
        PROP_HUMAN_SEAT_SUNLOUNGER PROP_HUMAN_STAND_IMPATIENT Pacific_Bluffs_Beach Paleto_Bank Paleto_Cops Pershing_04_Bikers
        Pershing_04_Cops Pershing_04_Hookers Pershing_04_Vagos Pier_18_Bikers Pier_18_Cops Pier_18_Hookers Pier_18_Vagos
        PoliceStation Police_At_Court Polo_Goon Prison_Transport QUAD_BIKE QUARRY RACE_FEMALE RACE_MALE RATLOADER_MODDED
        REDMIST ROCCO ROCKFORD_CARS RaceCourse_06_Vagos ReduceDrawDistance ReduceDrawDistanceMAP ReduceSSAO RidgeRun RidgeRun_Start
        SALTON SALTON_BIKER SALTON_CARS SALTON_FEMALE SANDKING_MODDED SANDY_SPECIFIC SANDY_VEHICLES SAND_FOOTPRINTS_SHOE
        SCARED_ANIMAL SCARED_ANIMAL_IN_WATER SCRAP_SECURITY SC_PROSTITUTE SECURITY_CAR SECURITY_GUARD SECURITY_VAN SERVICEFEMALES
        SERVICEMALES SEW_MACHINE SHERIFF_FEMALE SILENT_CUTSCENE_PVG SILENT_MP_PVG SILENT_PVG SIMPLE_NO_AVOIDANCE SKATERS
        SKATER_GIRLS SM25_FABER SMALL_DOG SMOG SNOW_FOOTPRINTS_SHOE SOLOMON_GATE SP1_03_drawDistance STANDARD_FEMALE STANDARD_MALE
        STANDARD_PED STANDARD_PLAYER_MALE STANDARD_QUADRUPED STRIP_SC_MALE1 STRIP_SC_MALE2 SUNLOUNGER SUNLOUNGER_MALE SUPERD_MODDED
        SURFACE_SKIMMER SURFER_MODDED SWIFT_DLC_HELI S_M_M_AUTOSHOP_01_R2PVG S_M_Y_BLACKOPS_02_R2PVG S_M_Y_COP_01_R2PVG
        S_SanPedro_28_Bikers S_SanPedro_28_Cops S_SanPedro_28_Hookers S_SanPedro_28_Vagos S_Seoul_27_Bikers S_Seoul_27_Cops
        S_Seoul_27_Hookers S_Seoul_27_Vagos SaltonFemale SanPedroGarage_30_Bikers SanPedroGarage_30_Cops SanPedroGarage_30_Hookers
        SanPedroGarage_30_Vagos Sandy_Cops Sandy_Planes Scrapyard_29_Bikers Scrapyard_29_Cops Scrapyard_29_Hookers Scrapyard_29_Vagos
        SenoraAirstrip_08_Security SeoulPark_23_Bikers SeoulPark_23_Cops SeoulPark_23_Hookers SeoulPark_23_Vagos Standing
        StrawberryClub_34_Bikers StrawberryClub_34_Cops StrawberryClub_34_Hookers StrawberryClub_34_Vagos Streamed_Female
        Streamed_Male Streamed_Male_Gang TENNISCOACH THUNDER TOPLESS TOURIST_FEMALE TRAILERS_FOR_TRUCK TRANS TRANSLATOR_PVG
        TRIATHLON_FEMALE TRIATHLON_MALE TRUCKS_DELIVERY TRUCKS_DOCK TRUCKS_TRAILER TUNNEL_green TUNNEL_orange TUNNEL_white
        TUNNEL_yellow TUNNEL_yellow_ext TYRE_SKIDMARK_HARD Triathlon_1 Triathlon_1_Start Triathlon_2 Triathlon_2_Start Triathlon_3
        Triathlon_3_Start Trucker VAGOS VAGOS_HANGOUT VALENTINES_DLC_MODDED VANGELICO VC_tunnel_entrance VFXPEDINFO_COW_DEER_GENERIC
        VFXPEDINFO_DOG_CAT_GENERIC VFXPEDINFO_HUMAN_GENERIC VFXPEDINFO_MONKEY_GENERIC VFXPEDINFO_PIG_GENERIC VINEWOOD_HILLS_MODDED_COMET2
        VINEWOOD_MODDED_RAPIDGT VINEWOOD_MODDED_SENTINEL V_FIB_stairs ValleyTrail ValleyTrail_Start Vendors VespucciBeach_19_Bikers
        VespucciBeach_19_Cops VespucciBeach_19_Hookers VespucciBeach_19_Vagos Vespucci_20_Bikers Vespucci_20_Cops Vespucci_20_Hookers
        Vespucci_20_Vagos Vincent Vineyard WALKER_FEMALE WALKER_MALE WANNABES WATER_CH2_06_01_03 WATER_CH2_06_02 WATER_CH2_06_04
        WATER_ID2_21 WATER_ONLY WATER_RichmanStuntJump WATER_VAN WATER_hills WATER_muddy WATER_port WATER_refmap_hollywoodlake
        WATER_refmap_low WATER_refmap_med WATER_refmap_poolside WATER_refmap_silverlake WATER_refmap_venice WATER_refmap_verylow
        WATER_resevoir WATER_salton WATER_shore WATER_silty WATER_silverlake WEAPON_ANIMAL WEAPON_ANIMAL_RETRIEVER WEAPON_ASSAULTSHOTGUN
        WEAPON_CARBINERIFLE WEAPON_COUGAR WEAPON_PISTOL WEAPON_UNARMED WELDING WILD_ANIMAL WINERY_FEMALE WORLD_BOAR_GRAZING
        WORLD_CAT_SLEEPING_GROUND WORLD_CAT_SLEEPING_LEDGE WORLD_CHICKENHAWK_FEEDING WORLD_CHICKENHAWK_STANDING WORLD_CORMORANT_STANDING
        WORLD_COW_GRAZING WORLD_COYOTE_HOWL WORLD_COYOTE_REST WORLD_COYOTE_WALK WORLD_COYOTE_WANDER WORLD_CROW_FEEDING WORLD_CROW_STANDING
        WORLD_DEER_GRAZING WORLD_DOG_BARKING_RETRIEVER WORLD_DOG_BARKING_ROTTWEILER WORLD_DOG_BARKING_SHEPHERD WORLD_DOG_BARKING_SMALL
        WORLD_DOG_SITTING_RETRIEVER WORLD_DOG_SITTING_ROTTWEILER WORLD_DOG_SITTING_SHEPHERD WORLD_DOG_SITTING_SMALL WORLD_DOLPHIN_SWIM
        WORLD_FISH_FLEE WORLD_FISH_IDLE WORLD_GULL_FEEDING WORLD_GULL_STANDING WORLD_HEN_FLEE WORLD_HEN_PECKING WORLD_HEN_STANDING
        WORLD_HUMAN_AA_COFFEE WORLD_HUMAN_AA_SMOKE WORLD_HUMAN_BINOCULARS WORLD_HUMAN_BUM_FREEWAY WORLD_HUMAN_BUM_SLUMPED
        WORLD_HUMAN_BUM_STANDING WORLD_HUMAN_BUM_WASH WORLD_HUMAN_CAR_PARK_ATTENDANT WORLD_HUMAN_CHEERING WORLD_HUMAN_CLIPBOARD
        WORLD_HUMAN_CONST_DRILL WORLD_HUMAN_COP_IDLES WORLD_HUMAN_DRINKING WORLD_HUMAN_DRUG_DEALER WORLD_HUMAN_DRUG_DEALER_HARD
        WORLD_HUMAN_GARDENER_LEAF_BLOWER WORLD_HUMAN_GARDENER_PLANT WORLD_HUMAN_GOLF_PLAYER WORLD_HUMAN_GUARD_PATROL WORLD_HUMAN_GUARD_STAND
        WORLD_HUMAN_GUARD_STAND_ARMY WORLD_HUMAN_GUARD_STAND_CLUBHOUSE WORLD_HUMAN_HAMMERING WORLD_HUMAN_HANG_OUT_STREET
        WORLD_HUMAN_HANG_OUT_STREET_CLUBHOUSE WORLD_HUMAN_HIKER WORLD_HUMAN_HIKER_STANDING WORLD_HUMAN_JOG WORLD_HUMAN_JOG_STANDING
        WORLD_HUMAN_LEANING WORLD_HUMAN_MAID_CLEAN WORLD_HUMAN_MUSCLE_FLEX WORLD_HUMAN_MUSCLE_FREE_WEIGHTS WORLD_HUMAN_MUSICIAN
        WORLD_HUMAN_PAPARAZZI WORLD_HUMAN_PARTYING WORLD_HUMAN_PICNIC WORLD_HUMAN_POWER_WALKER WORLD_HUMAN_PROSTITUTE_HIGH_CLASS
        WORLD_HUMAN_PROSTITUTE_LOW_CLASS WORLD_HUMAN_PUSH_UPS WORLD_HUMAN_SEAT_LEDGE WORLD_HUMAN_SEAT_LEDGE_EATING WORLD_HUMAN_SEAT_STEPS
        WORLD_HUMAN_SEAT_WALL WORLD_HUMAN_SEAT_WALL_EATING WORLD_HUMAN_SEAT_WALL_TABLET WORLD_HUMAN_SECURITY_SHINE_TORCH
        WORLD_HUMAN_SIT_UPS WORLD_HUMAN_SMOKING WORLD_HUMAN_SMOKING_CLUBHOUSE WORLD_HUMAN_SMOKING_POT WORLD_HUMAN_SMOKING_POT_CLUBHOUSE
        WORLD_HUMAN_STAND_FIRE WORLD_HUMAN_STAND_FISHING WORLD_HUMAN_STAND_IMPATIENT WORLD_HUMAN_STAND_IMPATIENT_CLUBHOUSE
        WORLD_HUMAN_STAND_IMPATIENT_UPRIGHT WORLD_HUMAN_STAND_MOBILE WORLD_HUMAN_STAND_MOBILE_CLUBHOUSE WORLD_HUMAN_STAND_MOBILE_UPRIGHT
        WORLD_HUMAN_STAND_MOBILE_UPRIGHT_CLUBHOUSE WORLD_HUMAN_STRIP_WATCH_STAND WORLD_HUMAN_STUPOR WORLD_HUMAN_SUNBATHE
        WORLD_HUMAN_SUNBATHE_BACK WORLD_HUMAN_SWIMMING WORLD_HUMAN_TENNIS_PLAYER WORLD_HUMAN_TOURIST_MAP WORLD_HUMAN_TOURIST_MOBILE
        WORLD_HUMAN_WELDING WORLD_HUMAN_WINDOW_SHOP_BROWSE WORLD_HUMAN_YOGA WORLD_LOOKAT_POINT WORLD_MOUNTAIN_LION_REST
        WORLD_MOUNTAIN_LION_WANDER WORLD_ORCA_SWIM WORLD_PIGEON_FEEDING WORLD_PIGEON_STANDING WORLD_PIG_GRAZING WORLD_RABBIT_EATING
        WORLD_RABBIT_FLEE WORLD_RATS_EATING WORLD_RATS_FLEEING WORLD_SHARK_HAMMERHEAD_SWIM WORLD_SHARK_SWIM WORLD_STINGRAY_SWIM
        WORLD_VEHICLE_AMBULANCE WORLD_VEHICLE_ATTRACTOR WORLD_VEHICLE_BICYCLE_BMX WORLD_VEHICLE_BICYCLE_BMX_FAMILY WORLD_VEHICLE_BICYCLE_BMX_HARMONY
        WORLD_VEHICLE_BICYCLE_BMX_VAGOS WORLD_VEHICLE_BICYCLE_MOUNTAIN WORLD_VEHICLE_BICYCLE_ROAD WORLD_VEHICLE_BIKER WORLD_VEHICLE_BIKE_OFF_ROAD_RACE
        WORLD_VEHICLE_BOAT_IDLE WORLD_VEHICLE_BOAT_IDLE_MARQUIS WORLD_VEHICLE_BROKEN_DOWN WORLD_VEHICLE_BUSINESSMEN WORLD_VEHICLE_CLUCKIN_BELL_TRAILER
        WORLD_VEHICLE_CONSTRUCTION_PASSENGERS WORLD_VEHICLE_CONSTRUCTION_SOLO WORLD_VEHICLE_DRIVE_PASSENGERS WORLD_VEHICLE_DRIVE_PASSENGERS_LIMITED
        WORLD_VEHICLE_DRIVE_SOLO WORLD_VEHICLE_EMPTY WORLD_VEHICLE_FARM_WORKER WORLD_VEHICLE_FIRE_TRUCK WORLD_VEHICLE_HELI_LIFEGUARD
        WORLD_VEHICLE_MARIACHI WORLD_VEHICLE_MECHANIC WORLD_VEHICLE_PARK_PARALLEL WORLD_VEHICLE_PARK_PERPENDICULAR_NOSE_IN
        WORLD_VEHICLE_PASSENGER_EXIT WORLD_VEHICLE_POLICE_BIKE WORLD_VEHICLE_POLICE_CAR WORLD_VEHICLE_POLICE_NEXT_TO_CAR
        WORLD_VEHICLE_SALTON WORLD_VEHICLE_SALTON_DIRT_BIKE WORLD_VEHICLE_SECURITY_CAR WORLD_VEHICLE_TOURIST WORLD_VEHICLE_TRACTOR
        WORLD_VEHICLE_TRUCKS_TRAILERS WORLD_WHALE_SWIM W_Canals_21_Bikers W_Canals_21_Cops W_Canals_21_Hookers W_Canals_21_Vagos
        W_PaletoBay_09_Bikers W_PaletoBay_09_Cops W_PaletoBay_09_Hookers W_PaletoBay_09_Vagos W_Puerto_25_Bikers W_Puerto_25_Cops
        W_Puerto_25_Hookers W_Puerto_25_Vagos W_SandyShores_11_Bikers W_SandyShores_11_Cops W_SandyShores_11_Hookers W_SandyShores_11_Vagos
        WildAnimal Wpn_Grenade_Stealth_WeaponHolding Wpn_StickyBomb_Stealth_WeaponHolding XM25_AMANDA YOUNGAVERAGEWEAKMAN
        YOUNGRICHWOMAN YellowJackInn YoungAverageToughMan YoungAverageToughWoman aim_grip_driveby_left buildingTOP buyer
        carpark carpark_dt1_02 clothes_shop dlc_casino_carpark downtown_FIB_cascades_opt drive eatra_bouncelight_beach eject_auto
        eject_pistol exile1_exit exile1_plane expr_set_ambient_female expr_set_ambient_female_heels expr_set_ambient_female_heels_skirt
        expr_set_ambient_female_hiheels expr_set_ambient_female_skirt expr_set_ambient_male expr_set_ambient_male_shorts
        expr_set_ambient_male_shortsLong expr_set_ambient_male_skirt expr_set_firemen expr_set_hookers_heels expr_set_hookers_hiheels
        expr_set_mp_f_freemode_01 expr_set_mp_m_freemode_01 facial_clipset_group_gen_female facial_clipset_group_gen_male
        facial_clipset_group_mime facial_clipset_group_p_m_one facial_clipset_group_p_m_two facial_clipset_group_p_m_zero
        facial_clipset_group_u_m_y_zombie_01 female female_apt01 fire_recoil_driveby_left gallery_refmod int_Lost_small
        int_chopshop int_extlight_large int_extlight_none int_extlight_small int_tunnel_none_dark jewelry_entrance jewelry_entrance_INT
        jewelry_entrance_INT_fog lightpolution male_apt01 metro mineshaft morebloom mountainlion move_chubby move_lester_CaneUp
        move_ped_strafing move_ped_to_strafe move_strafe_injured mp_exec_office_01 mp_exec_warehouse_01 mp_f_2023_01 mp_f_January2016
        mp_f_battle mp_f_bikerdlc_01 mp_f_christmas2017 mp_f_christmas2018 mp_f_christmas3 mp_f_executive_01 mp_f_gunrunning_01
        mp_f_gunrunning_hair_01 mp_f_heist3 mp_f_heist4 mp_f_importexport_01 mp_f_lowrider_01 mp_f_lowrider_02 mp_f_luxe_01
        mp_f_luxe_02 mp_f_security mp_f_smuggler_01 mp_f_stunt_01 mp_f_sum mp_f_sum2 mp_f_tuner mp_f_vinewood mp_m_battle
        mp_m_bikerdlc_01 mp_m_christmas2017 mp_m_christmas2018 mp_m_christmas3 mp_m_executive_01 mp_m_gunrunning_01 mp_m_gunrunning_hair_01
        mp_m_heist3 mp_m_heist4 mp_m_importexport_01 mp_m_lowrider_01 mp_m_security mp_m_smuggler_01 mp_m_stunt_01 mp_m_sum
        mp_m_tuner mp_m_vinewood muz_assault_rifle muz_pistol new_tunnels_entrance overwater plaza_carpark polluted poolsidewaterreflection2
        powerplant_nightlight ranch reducelightingcost reducewaterREF reflection_correct_ambient resvoire_reflection scooter
        services_nightlight ship_lighting shuffle_seat soldier1 soldier2 subBASE_water_ref superDARK tourist v_michael_lounge
        veh_exhaust_vulkan venice_canal_tunnel vespucci_garage vlink18925 vlink39997 vlink44728 vlink73314 vnode54833 vnode77889
        wheel_fric_sand whitenightlighting yacht_DLC yell_tunnel_nodirect none null default
        """;

    /// <summary>
    /// Returns every token from all word lists as a deferred iterator, so no splitting happens
    /// until the caller starts enumerating. Each new enumeration splits the strings again rather
    /// than reusing earlier results. The sequence is neither deduplicated nor sorted. A caller
    /// building a lookup from it has to tolerate repeats such as "Position", "Flags" or
    /// "rage__eLodType", which appear in more than one group. Order is fixed by the code below, and
    /// a caller that lets the first or last occurrence win depends on that order.
    /// </summary>
    public static IEnumerable<string> Enumerate()
    {
        // Enumerable.Append adds each constant after the end of the Groups array, giving groups A
        // through M in declaration order, then VerifiedSchemaNames, then CommonValueNames. Groups
        // is a static field initialised with the type, so it is already filled when this iterator
        // body first runs. A new themed block added to the array is therefore emitted before both
        // large constants.
        foreach (var group in Groups.Append(VerifiedSchemaNames).Append(CommonValueNames))
        {
            // Passing a null separator array splits on every whitespace character, which covers
            // spaces, the raw literals' line breaks (LF or CRLF) and any leftover indentation.
            // RemoveEmptyEntries drops the empty pieces that runs of whitespace would otherwise
            // produce. For example, the group A text "hash Hash" followed by a line break and "x
            // y" yields "hash", "Hash", "x", "y" with no blank entries between them. Underscores
            // and digits are not separators, so a token such as "LODTYPES_DEPTH_SLOD1" stays one
            // word.
            foreach (var word in group.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                yield return word;
        }
    }

    // Newline-separated groups organized by theme so future hand-harvested
    // additions remain easy to merge.
    private static readonly string[] Groups =
    [
        // A: primitive type tokens, axes, common metadata-access property names.
        """
        Item Key Items Data Value value name Name type flags Flags id ID version Version hash Hash
        x y z w min max Min Max position Position rotation Rotation scale Scale color colour Color Colour
        content char_array short_array int_array float_array vector2_array vector3_array vector4_array
        """,
        // B: CMapData header & nested ytyp/ymap element names.
        """
        CMapData name parent flags contentFlags streamingExtentsMin streamingExtentsMax entitiesExtentsMin entitiesExtentsMax
        entities containerLods boxOccluders occludeModels physicsDictionaries instancedData timeCycleModifiers carGenerators
        LODLightsSOA DistantLODLightsSOA block
        CEntityDef archetypeName guid position rotation scaleXY scaleZ parentIndex lodDist childLodDist lodLevel numChildren
        priorityLevel extensions ambientOcclusionMultiplier artificialAmbientOcclusion tintValue
        CMloInstanceDef groupId floorId defaultEntitySets numExitPortals MLOInstflags
        CContainerLodDef BoxOccluder iCenterX iCenterY iCenterZ iCosZ iLength iWidth iHeight iSinZ
        OccludeModel bmin bmax dataSize verts numVertsInBytes numTris
        CBlockDesc exportedBy owner time
        CTimeCycleModifier minExtents maxExtents percentage range startHour endHour
        CCarGen orientX orientY perpendicularLength carModel bodyColorRemap1 bodyColorRemap2 bodyColorRemap3 bodyColorRemap4 popGroup livery
        CLODLight direction falloff falloffExponent timeAndStateFlags coneInnerAngle coneOuterAngleOrCapExt coronaIntensity
        CDistantLODLight RGBI numStreetLights category
        rage__fwInstancedMapData ImapLink PropInstanceList GrassInstanceList
        rage__fwGrassInstanceListDef BatchAABB ScaleRange LodFadeStartDist LodInstFadeRange OrientToTerrain InstanceList
        rage__fwGrassInstanceListDef__InstanceData Position NormalX NormalY Ao Pad
        rage__fwPropInstanceListDef rage__fwPropInstanceListDef__InstanceData
        rage__spdAABB rage__spdSphere rage__spdOrientedBB
        rage__eLodType LODTYPES_DEPTH_HD LODTYPES_DEPTH_LOD LODTYPES_DEPTH_SLOD1 LODTYPES_DEPTH_SLOD2 LODTYPES_DEPTH_SLOD3
        LODTYPES_DEPTH_SLOD4 LODTYPES_DEPTH_ORPHANHD
        rage__ePriorityLevel PRI_REQUIRED PRI_OPTIONAL_HIGH PRI_OPTIONAL_MEDIUM PRI_OPTIONAL_LOW
        """,
        // C: CMapTypes / archetypes / collision model schema element names.
        """
        CMapTypes archetypes dependencies compositeEntityTypes
        rage__fwArchetypeDef CBaseArchetypeDef CTimeArchetypeDef CMloArchetypeDef
        specialAttribute bbMin bbMax bsCentre bsRadius hdTextureDist textureDictionary clipDictionary drawableDictionary
        physicsDictionary assetType assetName timeFlags mloFlags rooms portals entitySets
        rage__fwArchetypeDef__eAssetType ASSET_TYPE_UNINITIALIZED ASSET_TYPE_FRAGMENT ASSET_TYPE_DRAWABLE
        ASSET_TYPE_DRAWABLEDICTIONARY ASSET_TYPE_ASSETLESS
        CMloRoomDef blend timecycleName secondaryTimecycleName portalCount exteriorVisibiltyDepth attachedObjects
        CMloPortalDef roomFrom roomTo mirrorPriority opacity audioOcclusion corners
        CMloEntitySet locations CMloTimeCycleModifier sphere
        CCompositeEntityType StartModel EndModel StartImapFile EndImapFile PtFxAssetName Animations
        CCompositeEntityTypeAnim AnimDict AnimName AnimatedModel punchInPhase punchOutPhase effectsData
        CCompositeEntityEffectsSetting fxType fxOffsetPos fxOffsetRot boneTag startPhase endPhase ptFxIsTriggered ptFxTag
        ptFxScale ptFxProbability ptFxHasTint ptFxTintR ptFxTintG ptFxTintB ptFxSize
        CCompositeEntityArchetypeDef
        """,
        // D: rage__fwExtensionDef polymorphic CExtensionDef* element names.
        """
        rage__fwExtensionDef CExtensionDefParticleEffect CExtensionDefLightEffect CExtensionDefAudioCollisionSettings
        CExtensionDefAudioEmitter CExtensionDefBuoyancy CExtensionDefDoor CExtensionDefExplosionEffect CExtensionDefExpression
        CExtensionDefLadder CExtensionDefLightShaft CExtensionDefProcObject CExtensionDefSpawnPoint CExtensionDefSpawnPointOverride
        CExtensionDefWindDisturbance CExtensionDefStairs CExtensionDefWalkDontWalk
        offsetPosition offsetRotation fxName probability instances settings effectHash
        enableLimitAngle startsLocked canBreak limitAngle doorTargetRatio audioHash
        explosionName explosionTag explosionType expressionDictionaryName expressionName creatureMetadataName initialiseOnCollision
        bottom top normal materialType template canGetOffAtTop canGetOffAtBottom
        cornerA cornerB cornerC cornerD directionAmount length fadeInTimeStart fadeInTimeEnd fadeOutTimeStart fadeOutTimeEnd
        fadeDistanceStart fadeDistanceEnd intensity flashiness densityType volumeType softness scaleBySunIntensity
        radiusInner radiusOuter spacing minScale maxScale minScaleZ maxScaleZ minZOffset maxZOffset objectHash
        spawnType pedType group interior requiredImap availableInMpSp timeTillPedLeaves radius start end highPri
        extendedRange shortRange ScenarioType iTimeStartOverride iTimeEndOverride Group ModelSet AvailabilityInMpSp Flags Radius
        TimeTillPedLeaves disturbanceType size strength
        CLightAttrDef posn lightType timeFlags cullingPlane shadowBlur padding1 padding2 padding3 volIntensity volSizeScale
        volOuterColour lightHash volOuterIntensity coronaSize volOuterExponent lightFadeDistance shadowFadeDistance
        specularFadeDistance volumetricFadeDistance shadowNearClip coronaZBias tangent coneOuterAngle extents projectedTextureKey
        LIGHTSHAFT_DENSITYTYPE_CONSTANT LIGHTSHAFT_DENSITYTYPE_SOFT LIGHTSHAFT_DENSITYTYPE_SOFT_SHADOW
        LIGHTSHAFT_DENSITYTYPE_SOFT_SHADOW_HD LIGHTSHAFT_DENSITYTYPE_LINEAR LIGHTSHAFT_DENSITYTYPE_LINEAR_GRADIENT
        LIGHTSHAFT_DENSITYTYPE_QUADRATIC LIGHTSHAFT_DENSITYTYPE_QUADRATIC_GRADIENT
        LIGHTSHAFT_VOLUMETYPE_SHAFT LIGHTSHAFT_VOLUMETYPE_CYLINDER
        CExtensionDefLightShaftDensityType CExtensionDefLightShaftVolumeType
        CSpawnPoint__AvailabilityMpSp kBoth kOnlySp kOnlyMp
        CScenarioPointFlags__Flags
        """,
        // E: CPedVariationInfo / CPedModelInfo / CPedShop / ClipSets schema names.
        """
        CPedVariationInfo bHasTexVariations bHasDrawblVariations bHasLowLODs bIsSuperLOD availComp aComponentData3 aSelectionSets
        compInfos propInfo dlcName
        CPVComponentData numAvailTex aDrawblData3 CPVDrawblData propMask numAlternatives aTexData clothData
        CPVDrawblData__CPVClothComponentData ownsCloth CPVTextureData texId distribution
        CComponentInfo pedXml_audioID pedXml_audioID2 pedXml_expressionMods inclusions exclusions pedXml_vfxComps pedXml_flags
        pedXml_compIdx pedXml_drawblIdx
        CPedPropInfo numAvailProps aPropMetaData aAnchors CPedPropMetaData audioId expressionMods texData renderFlags propFlags
        anchorId propId stickyness CPedPropTexData inclusionId exclusionId CAnchorProps props anchor
        CPedSelectionSet compDrawableId compTexId propAnchorId propDrawableId propTextureId
        ePedVarComp PV_COMP_INVALID PV_COMP_HEAD PV_COMP_BERD PV_COMP_HAIR PV_COMP_UPPR PV_COMP_LOWR PV_COMP_HAND PV_COMP_FEET
        PV_COMP_TEEF PV_COMP_ACCS PV_COMP_TASK PV_COMP_DECL PV_COMP_JBIB PV_COMP_MAX
        eAnchorPoints ANCHOR_HEAD ANCHOR_EYES ANCHOR_EARS ANCHOR_MOUTH ANCHOR_LEFT_HAND ANCHOR_RIGHT_HAND ANCHOR_LEFT_WRIST
        ANCHOR_RIGHT_WRIST ANCHOR_HIP ANCHOR_LEFT_FOOT ANCHOR_RIGHT_FOOT ANCHOR_PH_L_HAND ANCHOR_PH_R_HAND NUM_ANCHORS
        ePropRenderFlags PRF_ALPHA PRF_DECAL PRF_CUTOUT
        ePedCompFlags PV_FLAG_NONE PV_FLAG_BULKY PV_FLAG_JOB PV_FLAG_SUNNY PV_FLAG_WET PV_FLAG_COLD PV_FLAG_NOT_IN_CAR
        PV_FLAG_BIKE_ONLY PV_FLAG_NOT_INDOORS PV_FLAG_FIRE_RETARDENT PV_FLAG_ARMOURED PV_FLAG_LIGHTLY_ARMOURED
        PV_FLAG_HIGH_DETAIL PV_FLAG_DEFAULT_HELMET PV_FLAG_RANDOM_HELMET PV_FLAG_SCRIPT_HELMET PV_FLAG_FLIGHT_HELMET
        PV_FLAG_HIDE_IN_FIRST_PERSON PV_FLAG_USE_PHYSICS_HAT_2 PV_FLAG_PILOT_HELMET PV_FLAG_WET_MORE_WET PV_FLAG_WET_LESS_WET
        """,
        // F: CPackFileMetaData / CMapData / CTypes top belt.
        """
        CPackFileMetaData MapDataGroups HDTxdBindingArray imapDependencies imapDependencies_2 itypDependencies_2 Interiors
        txdRelationships CMapDataGroup Bounds WeatherTypes HoursOnOff
        CImapDependency imapName itypName packFileName CImapDependencies manifestFlags itypDepArray
        CItypDependencies CInteriorBoundsFiles CHDTxdAssetBinding targetAsset HDTxd CTxdRelationship child
        ePackFileMetaDataFlags INTERIOR_DATA
        eManifestFlags
        """,
        // G: vehiclemodelinfo.xsd element names.
        """
        CVehicleModelInfoVarGlobal Kits Lights Sirens GlobalVariationData xenonLightColor xenonCoronaColor xenonLightIntensityModifier
        xenonCoronaIntensityModifier VehiclePlates
        CVehicleKit kitName kitType visibleMods linkMods statMods slotNames liveryNames livery2Names
        CVehicleModVisible modelName modShopLabel linkedModels turnOffBones bone collisionBone cameraPos audioApply weight
        turnOffExtra disableBonnetCamera allowBonnetSlide weaponSlot weaponSlotSecondary disableProjectileDriveby disableDriveby
        disableDrivebySeat disableDrivebySeatSecondary
        CVehicleModLink CVehicleModStat identifier modifier CVehicleModColor CVehicleModColors CVehicleWheel
        CVehicleModPearlescentColors CVehicleMetallicSetting
        CSirenSettings timeMultiplier lightFalloffMax lightFalloffExponent lightInnerConeAngle lightOuterConeAngle lightOffset
        textureName sequencerBpm leftHeadLight rightHeadLight leftTailLight rightTailLight leftHeadLightMultiples
        rightHeadLightMultiples leftTailLightMultiples rightTailLightMultiples useRealLights sirens
        sirenSetting sirenCorona sirenLight sirenRotation sirenFlash sequencer multiples corona lightGroup rotate scaleFactor flash light
        spotLight castShadows pull faceCamera delta speed syncToBpm
        vehicleLightSettings indicator rearIndicatorCorona frontIndicatorCorona tailLight tailLightCorona tailLightMiddleCorona
        headLight headLightCorona reversingLight reversingLightCorona
        vehicleLight falloffMax innerConeAngle outerConeAngle emmissiveBoost mirrorTexture
        vehicleCorona size_far intensity_far numCoronas distBetweenCoronas distBetweenCoronas_far xRotation yRotation zRotation
        zBias pullCoronaIn
        eVehicleModType VMT_SPOILER VMT_BUMPER_F VMT_BUMPER_R VMT_SKIRT VMT_EXHAUST VMT_CHASSIS VMT_GRILL VMT_BONNET VMT_WING_L
        VMT_WING_R VMT_ROOF VMT_PLTHOLDER VMT_PLTVANITY VMT_INTERIOR1 VMT_INTERIOR2 VMT_INTERIOR3 VMT_INTERIOR4 VMT_INTERIOR5
        VMT_SEATS VMT_STEERING VMT_KNOB VMT_PLAQUE VMT_ICE VMT_TRUNK VMT_HYDRO VMT_ENGINEBAY1 VMT_ENGINEBAY2 VMT_ENGINEBAY3
        VMT_CHASSIS2 VMT_CHASSIS3 VMT_CHASSIS4 VMT_CHASSIS5 VMT_DOOR_L VMT_DOOR_R VMT_LIVERY_MOD VMT_LIGHTBAR VMT_ENGINE
        VMT_BRAKES VMT_GEARBOX VMT_HORN VMT_SUSPENSION VMT_ARMOUR VMT_NITROUS VMT_TURBO VMT_SUBWOOFER VMT_TYRE_SMOKE
        VMT_HYDRAULICS VMT_XENON_LIGHTS VMT_WHEELS VMT_WHEELS_REAR_OR_HYDRAULICS
        eVehicleModCameraPos VMCP_DEFAULT VMCP_FRONT VMCP_FRONT_LEFT VMCP_FRONT_RIGHT VMCP_REAR VMCP_REAR_LEFT VMCP_REAR_RIGHT
        VMCP_LEFT VMCP_RIGHT VMCP_TOP VMCP_BOTTOM
        eVehicleModAudioApply eModKitType MKT_STANDARD MKT_SPORT MKT_SUV MKT_SPECIAL
        eVehicleModBone eVehicleWheelType VWT_SPORT VWT_MUSCLE VWT_LOWRIDER VWT_SUV VWT_OFFROAD VWT_TUNER VWT_BIKE VWT_HIEND
        VWT_SUPERMOD1 VWT_SUPERMOD2 VWT_SUPERMOD3 VWT_SUPERMOD4 VWT_SUPERMOD5
        """,
        // H: pedmodelinfo.xsd element names.
        """
        CPedModelInfo__InitDataList CPedModelInfo__InitData InitDatas residentTxd residentAnims multiTxdRelationships
        CMultiTxdRelationship CPedModelInfo__PersonalityDataList
        PropsName ClipDictionaryName BlendShapeFileName ExpressionSetName ExpressionDictionaryName ExpressionName Pedtype
        MovementClipSet MovementClipSets StrafeClipSet MovementToStrafeClipSet InjuredStrafeClipSet FullBodyDamageClipSet
        AdditiveDamageClipSet DefaultGestureClipSet FacialClipsetGroupName DefaultVisemeClipSet SidestepClipSet PoseMatcherName
        PoseMatcherProneName GetupSetHash CreatureMetadataName DecisionMakerName MotionTaskDataSetName DefaultTaskDataSetName
        PedCapsuleName PedLayoutName PedComponentSetName PedComponentClothName PedIKSettingsName TaskDataName IsStreamedGfx
        AmbulanceShouldRespond CanRideBikeWithNoHelmet CanSpawnInCar IsHeadBlendPed bOnlyBulkyItemVariations RelationshipGroup
        NavCapabilitiesName PerceptionInfo DefaultBrawlingStyle DefaultUnarmedWeapon Personality CombatInfo VfxInfoName
        AmbientClipsForFlee Radio1 Radio2 FUpOffset RUpOffset FFrontOffset RFrontOffset MinActivationImpulse Stubble HDDist
        TargetingThreatModifier KilledPerceptionRangeModifer Sexiness Age MaxPassengersInCar ExternallyDrivenDOFs PedVoiceGroup
        AnimalAudioObject AbilityType ThermalBehaviour SuperlodType ScenarioPopStreamingSlot DefaultSpawningPreference
        DefaultRemoveRangeMultiplier AllowCloseSpawning
        ePedType eSexinessFlags eExternallyDrivenDOFs eSpecialAbilityType eThermalBehaviour ePedRadioGenre eSuperlodType
        eScenarioPopStreamingSlot eAnimalType
        """,
        // I: clipsets.xsd top-level element + attribute names.
        """
        fwClipSetManager clipSets clipDictionaryMetadatas memoryGroupMetadatas memorySituations budgets
        fwClipSet fallbackId clipDictionaryName clipItems moveNetworkFlags fwClipSetWithGetup getupSet deadBlendOutSet
        allowAnimatedDeadFall fwClipItem fwClipItemWithProps boneMask fwDirectedClipItemWithProps fwClipDictionaryMetadata
        streamingPolicy memoryGroup streamingPriority fwMemoryGroupMetadata memoryBudgets fwMemorySituation adjustments
        fwClipSetRequestCondition eStreamingPolicy SP_STREAMING SP_SINGLEPLAYER_RESIDENT SP_MULTIPLAYER_RESIDENT
        eStreamingPriority SP_Low SP_Medium SP_High SP_Variation
        eClipItemFlags eAnimPlayerFlag APF_ISLOOPED APF_ISBLENDAUTOREMOVE APF_ISFINISHAUTOREMOVE APF_USE_FULL_BLENDING
        APF_SKIP_NEXT_UPDATE_BLEND APF_UNUSED_3 APF_UNUSED_4 APF_UNUSED_5
        fwClipVariationSet fwClipVariationsetItem
        """,
        // J: occlusion / cutscene / clip-info nested names.
        """
        naOcclusionInteriorMetadata PortalInfoList PathNodeList naOcclusionPortalInfoMetadata InteriorProxyHash PortalIdx RoomIdx
        DestInteriorHash DestRoomIdx PortalEntityList naOcclusionPortalEntityMetadata LinkType MaxOcclusion EntityModelHashkey
        IsDoor IsGlass naOcclusionPathNodeMetadata PathNodeChildList naOcclusionPathNodeChildMetadata PortalInfoIdx PathNodeKey
        """,
        // K: cutscene.xsd.
        """
        rage__cutfCutsceneFile2 fTotalDuration cFaceDir iCutsceneFlags vOffset fRotation vTriggerOffset pCutsceneObjects
        pCutsceneLoadEventList pCutsceneEventList pCutsceneEventArgsList attributes cutfAttributes iRangeStart iRangeEnd
        iAltRangeEnd fSectionByTimeSliceDuration fFadeOutCutsceneDuration fFadeInGameDuration fadeInColor
        iBlendOutCutsceneDuration iBlendOutCutsceneOffset fFadeOutGameDuration fFadeInCutsceneDuration fadeOutColor DayCoCHours
        cameraCutList sectionSplitList concatDataList discardFrameList
        rage__cutfObject iObjectId attributeList rage__cutfNamedObject cName rage__cutfModelObject rage__cutfPedModelObject
        rage__cutfVehicleModelObject rage__cutfPropModelObject rage__cutfAssetManagerObject rage__cutfAnimationManagerObject
        rage__cutfCameraObject rage__cutfLightObject rage__cutfAudioObject rage__cutfOverlayObject rage__cutfSubtitleObject
        rage__cutfScreenFadeObject rage__cutfFindModelObject rage__cutfHiddenModelObject rage__cutfFixupModelObject
        rage__cutfBlockingBoundsObject rage__cutfRemovalBoundsObject rage__cutfParticleEffectObject rage__cutfDecalObject
        rage__cutfRayfireObject rage__cutfAnimatedLightObject rage__cutfAnimatedParticleEffectObject rage__cutfWeaponModelObject
        rage__cutfEvent rage__cutfObjectIdEvent rage__cutfEventArgs rage__cutfObjectIdEventArgs rage__cutfNameEventArgs
        rage__cutfLoadSceneEventArgs rage__cutfObjectIdListEventArgs rage__cutfCameraCutEventArgs rage__cutfFloatValueEventArgs
        rage__cutfScreenFadeEventArgs rage__cutfSubtitleEventArgs rage__cutfPlayParticleEffectEventArgs
        rage__cutfTriggerLightEffectEventArgs rage__cutfVehicleVariationEventArgs rage__cutfVehicleExtraEventArgs
        rage__cutfAttributeList rage__cutfAttribute rage__cutfFloatAttribute rage__cutfIntAttribute rage__cutfBoolAttribute
        rage__cutfStringAttribute rage__cutfObjectVariationEventArgs rage__cutfDecalEventArgs rage__cutfBoolValueEventArgs
        fTime iEventId iEventArgsIndex pChildEvents StickyId IsChild iObjectIdList
        """,
        // L: rage__Vector* and rage__atHash* type tags + LOD enums.
        """
        rage__Vector3 rage__Vec3V rage__Vec4V rage__Mat34V rage__atHashString rage__atString
        rage__eLodType rage__ePriorityLevel rage__fwExtensionDef rage__fwArchetypeDef
        """,
        // M: pedShopMeta.xsd meta-name tags & element names.
        """
        MetaPedShopItemList shopItemMaleSp shopItemMaleMp shopItemFemaleSp shopItemFemaleMp shopItemAnimalSp shopItemAnimalMp
        MetaPedShopItem label name shopCategory assets states drawable albedo normal material palette tint0 tint1 tint2
        probability tag
        hats boots coats coats_closed pants shirts_full hair vests neckwear neckties belt_buckles belts gloves boot_accessories
        loadouts spats heads gunbelts gunbelt_accs ponchos masks holsters_left holsters_right holsters_knife holsters_crossdraw
        suspenders eyewear chaps skirts dresses accessories bodies_upper bodies_lower eyes teeth gauntlets cloaks
        hair_accessories jewelry_rings_left jewelry_rings_right jewelry_bracelets armor satchels badges ammo_rifles ammo_pistols
        talisman_wrist talisman_satchel talisman_holster talisman_belt aprons horse_saddles horse_blankets saddle_horns saddle_stirrups
        horse_saddlebags horse_bedrolls saddle_lanterns horse_bridles horse_manes horse_tails horse_shoes horse_accessories
        """,
    ];
}
