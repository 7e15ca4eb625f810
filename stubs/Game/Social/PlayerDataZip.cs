// Stand-in for the game's PlayerDataZip (not the game's code): the saved styles - three look slots
// with their names and the one worn, the look being worn as an id dictionary - and the level.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

public class PlayerDataZip
{
    /// <summary>How many style slots the game itself has.</summary>
    public const int GameStyles = 3;

    public int Level = 1;
    public int SelectedStyleIndex;
    public List<string> StyleNames = new List<string> { "Style 1", "Style 2", "Style 3" };
    public List<CustomizationDataIDs3> Styles = new List<CustomizationDataIDs3>();
    // The look worn now ("part" -> [shape, colours...]), kept in step with the selected slot.
    public Dictionary<string, List<int>> CustomizationDataIDsDict = new Dictionary<string, List<int>>();

    /// <summary>The selected slot's look (the game keeps three slots).</summary>
    [JsonIgnore]
    public CustomizationDataIDs3 CurrentCustomizationDataIDs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            Normalize();
            int i = SelectedStyleIndex >= 0 && SelectedStyleIndex < Styles.Count ? SelectedStyleIndex : 0;
            return Styles[i];
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            Normalize();
            int i = SelectedStyleIndex >= 0 && SelectedStyleIndex < Styles.Count ? SelectedStyleIndex : 0;
            Styles[i] = value ?? new CustomizationDataIDs3(new CustomizationData());
            CustomizationDataIDsDict = new Dictionary<string, List<int>>(Styles[i].IDs);
        }
    }

    /// <summary>The worn look as a CustomizationData.</summary>
    public CustomizationData CurrentCustomizationData()
    {
        CustomizationDataIDs3 ids = CurrentCustomizationDataIDs;
        return ids != null ? ids.ToCustomizationData() : new CustomizationData(CustomizationDataIDsDict);
    }

    public void SetCurrentCustomizationData(CustomizationData data)
    {
        CurrentCustomizationDataIDs = new CustomizationDataIDs3(data ?? new CustomizationData());
    }

    /// <summary>Fills what an older or empty save lacks: the three slots and their names.</summary>
    public void Normalize()
    {
        if (Styles == null) Styles = new List<CustomizationDataIDs3>();
        if (StyleNames == null) StyleNames = new List<string>();
        if (CustomizationDataIDsDict == null) CustomizationDataIDsDict = new Dictionary<string, List<int>>();
        while (Styles.Count < GameStyles)
            Styles.Add(new CustomizationDataIDs3(new CustomizationData(CustomizationDataIDsDict)));
        while (StyleNames.Count < GameStyles) StyleNames.Add("Style " + (StyleNames.Count + 1));
        if (SelectedStyleIndex < 0) SelectedStyleIndex = 0;
    }
}
