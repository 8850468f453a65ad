/*
 * Checks how imported models' material slots are recorded and kept in step: FamilyLayers and
 * SlotInfo records written on families and materials, which families belong to a model, and how
 * SlotSync sorts each placed copy by what its layer parameters pick. The file also covers
 * materials that follow an edited pick, Repaint inside a family document, and LibraryClient
 * returning a model it already has in its cache. Each test builds its elements in a Project that
 * keeps a transaction open until it is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Ralmetec.Revit.Library;
using Ralmetec.Revit.Materials;

namespace Ralmetec.Revit.Tests;

/// <summary>The material slots of imported models, and the library's cache, on the Revit stand-in.</summary>
[Collection("add-in folders")]
public class MaterialsTests
{
    /// <summary>
    /// Holds one Document with a transaction started for the whole test; Dispose disposes the
    /// transaction without committing it.
    /// </summary>
    private sealed class Project : IDisposable
    {
        public readonly Document Doc = new Document();
        private readonly Transaction tx;

        public Project()
        {
            tx = new Transaction(Doc, "test");
            tx.Start();
        }

        /// <summary>
        /// Material.Create returns an id, so the element is looked up and cast.
        /// </summary>
        public Material Material(string name) => (Material)Doc.GetElement(Autodesk.Revit.DB.Material.Create(Doc, name));

        /// <summary>A family recorded as the model, each layer painted with the material given.</summary>
        public Family Family(string name, string model, params (string Layer, Material Paint)[] layers)
        {
            var family = Doc.Add(new Family { Name = name });
            // The record maps each layer name to the UniqueId of the material that paints it.
            var record = new FamilyLayers { Model = model, Source = "report.json" };
            foreach (var (layer, paint) in layers) record.Layers[layer] = paint.UniqueId;
            record.Write(family);
            // One symbol is added so that Copy can place the family through its first symbol id.
            Doc.Add(new FamilySymbol { Name = name, Family = family });
            return family;
        }

        /// <summary>A placed copy of the family, each layer parameter picking the material given.</summary>
        public FamilyInstance Copy(Family family, params (string Layer, Material Pick)[] picks)
        {
            var copy = Doc.Add(new FamilyInstance { Symbol = (FamilySymbol)Doc.GetElement(family.GetFamilySymbolIds().First()) });
            // Each pick is a material reference parameter named after the layer, set to the picked
            // material's id.
            foreach (var (layer, pick) in picks) copy.AddParameter(layer, SpecTypeId.Reference.Material).Set(pick.Id);
            return copy;
        }

        public void Dispose() => tx.Dispose();
    }

    [Fact]
    public void FamilyAndSlotRecordsReadBackWhatWasWrittenAndRefuseAModelThatIsNoFileName()
    {
        using var p = new Project();
        var family = p.Family("Chair", "Chair");
        var oak = p.Material("Chair Wood");

        // This record replaces the one Family wrote.
        new FamilyLayers { Model = "Chair", Source = "r.json", Clean = true, Height = 3, BaseHeight = 2.5, Layers = { ["Wood"] = oak.UniqueId } }.Write(family);
        new SlotInfo { Model = "Chair", Layer = "Wood", Original = "wood", Applied = "Oak", RepeatU = 24 }.Write(oak);

        var layers = FamilyLayers.Read(family);
        Assert.Equal(("Chair", true, 3.0, 2.5, oak.UniqueId), (layers.Model, layers.Clean, layers.Height, layers.BaseHeight, layers.Layers["Wood"]));
        var slot = SlotInfo.Read(oak);
        // RepeatV was never set and reads back as 12.
        Assert.Equal(("Wood", "Oak", 24.0, 12.0), (slot.Layer, slot.Applied, slot.RepeatU, slot.RepeatV));

        // A model name with a path in it is written but reads back as null.
        new FamilyLayers { Model = "..\\Chair" }.Write(family);
        Assert.Null(FamilyLayers.Read(family));
        // CON is a reserved device name on Windows, so a model of that name also reads back as
        // null.
        new SlotInfo { Model = "CON" }.Write(oak);
        Assert.Null(SlotInfo.Read(oak));
        // A material with no record gives null.
        Assert.Null(SlotInfo.Read(p.Material("Plain")));
    }

    [Fact]
    public void AModelsFamiliesAreItsBaseFamilyAndItsVariants()
    {
        using var p = new Project();
        var wood = p.Material("Chair Wood");
        var chair = p.Family("Chair", "Chair", ("Wood", wood));
        var variant = p.Family("Chair 3f2a1c", "Chair", ("Wood", wood));
        p.Family("Chair 2", "Chair 2", ("Wood", wood));
        p.Doc.Add(new Family { Name = "Door" });

        // Chair 2 records its own model name, so only Chair and its variant belong to Chair, and
        // Door has no record at all.
        Assert.Equal(new[] { chair, variant }, SlotSync.ModelFamilies(p.Doc, "Chair"));
        var copy = p.Copy(variant, ("Wood", wood));
        // Instances lists the placed copies of that one family only.
        Assert.Equal(new[] { copy }, SlotSync.Instances(variant));
        Assert.Empty(SlotSync.Instances(chair));
    }

    [Fact]
    public void ACopyPickingWhatItsFamilyPaintsIsUnchangedAndOnePickingSomethingNewNeedsAFamily()
    {
        using var p = new Project();
        var wood = p.Material("Chair Wood");
        var oak = p.Material("Oak");
        var chair = p.Family("Chair", "Chair", ("Wood", wood));
        var copy = p.Copy(chair, ("Wood", wood));

        // The copy picks the same material its family paints, so nothing needs to change.
        Assert.Equal(SlotSync.Outcome.Unchanged, SlotSync.Apply(copy, out _, needVariant: false));
        Assert.Equal("Wood = Chair Wood", SlotSync.Describe(copy));

        copy.LookupParameter("Wood").Set(oak.Id);
        // Picking Oak, which the family does not paint, needs a family, and the detail names the
        // layer and the pick.
        Assert.Equal(SlotSync.Outcome.NeedsFamily, SlotSync.Apply(copy, out var detail, needVariant: false));
        Assert.Equal("needs a family painting Wood = Oak", detail);

        // A variant already painting the pick through a slot material that follows it takes the copy.
        var slot = p.Material("Chair Wood (Oak)");
        // The slot material records that it applies Oak to layer Wood of model Chair.
        new SlotInfo { Model = "Chair", Layer = "Wood", Applied = "Oak" }.Write(slot);
        var variant = p.Family("Chair 1a2b3c", "Chair", ("Wood", slot));
        // The copy is moved onto the variant that already paints Oak through that slot material.
        Assert.Equal(SlotSync.Outcome.Moved, SlotSync.Apply(copy, out _, needVariant: false));
        Assert.Same(variant, copy.Symbol.Family);
        // With the default needVariant, the moved copy now counts as unchanged.
        Assert.Equal(SlotSync.Outcome.Unchanged, SlotSync.Apply(copy, out _));
    }

    [Fact]
    public void EditingAPickedMaterialIsFollowedByTheSlotsThatApplyIt()
    {
        using var p = new Project();
        var oak = p.Material("Oak");
        oak.Color = new Color(120, 80, 40);
        var slot = p.Material("Chair Wood (Oak)");
        new SlotInfo { Model = "Chair", Layer = "Wood", Applied = "Oak" }.Write(slot);
        var log = new System.Collections.Generic.List<string>();

        // Oak is passed as the changed material, with an empty second id list.
        var later = SlotSync.Follow(p.Doc, new[] { oak.Id }, new ElementId[0], log);

        Assert.Empty(later);
        // The slot material takes Oak's colour.
        Assert.Equal(120, slot.Color.Red);
        Assert.Equal(new[] { "Chair Wood (Oak) follows Oak" }, log);
    }

    [Fact]
    public void RepaintNamesEachLayersMaterialAfterItsPickAndSkipsALayerTheFamilyLacks()
    {
        // A family document, whose FamilyManager holds the layer parameters.
        var familyDoc = new Document(family: true);
        using var tx = new Transaction(familyDoc, "test");
        tx.Start();
        var manager = familyDoc.FamilyManager;
        manager.NewType("Chair");
        // Wood becomes a material parameter painted Chair Wood; no Glass parameter is made.
        manager.Set(manager.AddParameter("Wood", GroupTypeId.Visibility, SpecTypeId.Reference.Material, false), Material.Create(familyDoc, "Chair Wood"));

        // Glass has no parameter in this family, so it is skipped and only Wood is painted.
        var painted = SlotSync.Repaint(familyDoc, new System.Collections.Generic.Dictionary<string, string> { ["Wood"] = "Oak", ["Glass"] = "Clear" }, "Chair");

        Assert.Equal(new[] { "Wood" }, painted.Keys);
        Assert.Equal("Oak", painted["Wood"]);
    }

    [Fact]
    public void ALibraryModelAlreadyDownloadedIsTakenFromTheCache()
    {
        var model = new LibraryModel { Id = "m-42", Title = "Oak Chair" };
        // The cache holds a model at Cache/<id>/<title>.glb.
        string cached = Path.Combine(LibraryClient.Cache, "m-42", "Oak Chair.glb");
        Directory.CreateDirectory(Path.GetDirectoryName(cached));
        File.WriteAllText(cached, "glTF");

        // The file already there is returned as the result, even with null as the second argument.
        Assert.Equal(cached, LibraryClient.Download(model, null, CancellationToken.None).GetAwaiter().GetResult());
    }
}
