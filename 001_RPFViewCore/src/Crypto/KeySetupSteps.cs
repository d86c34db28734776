namespace RPFView.Core.Crypto;

/// <summary>Display names of the key-setup steps.</summary>
public static class KeySetupSteps
{
    /// <summary>The name of <paramref name="step"/> as shown to the user.</summary>
    public static string Name(KeySetupStep step) => step switch
    {
        KeySetupStep.GameFolder => "Find the game folder",
        KeySetupStep.CachedKeys => "Read the cached keys",
        KeySetupStep.ReadExecutable => "Read the game executable",
        KeySetupStep.AesKeySearch => "Find the key in the executable",
        KeySetupStep.MagicDatRequired => "Key data file required",
        KeySetupStep.MagicDatDownload => "Download the key data file",
        KeySetupStep.MagicDatRead => "Read the key data file",
        KeySetupStep.MagicDatDecode => "Decode the key data file",
        KeySetupStep.Verify => "Verify the keys with the game's archives",
        KeySetupStep.SaveCache => "Save the keys to the cache",
        KeySetupStep.KeyFolder => "Read the key folder",
        KeySetupStep.GameMustRun => "Start the game",
        KeySetupStep.ReadGameMemory => "Read the keys from the running game",
        KeySetupStep.UnknownGameVersion => "Recognise the game version",
        _ => step.ToString(),
    };
}
