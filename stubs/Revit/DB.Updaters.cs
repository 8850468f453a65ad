// Stands in for Revit's API (Autodesk.Revit.DB dynamic updaters): registrations and triggers are
// kept; with no regeneration engine, nothing calls an updater by itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Updaters sit in one static registry keyed by their id, each with its own list of triggers.
    /// Registering an id twice, or adding a trigger to an id that is not registered, throws.
    /// </summary>
    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public enum ChangePriority { Views, DoorsOpeningsWindows }

    public class UpdaterId : IEquatable<UpdaterId>
    {
        public UpdaterId(UI.AddInId addIn, Guid guid) => Guid = guid;
        public Guid Guid { get; }
        public bool Equals(UpdaterId other) => other is object && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as UpdaterId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    /// <summary>What changed in the transaction an updater runs in.</summary>
    public class UpdaterData
    {
        private readonly Document document;
        private readonly ICollection<ElementId> added, modified;

        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added;
        public ICollection<ElementId> GetModifiedElementIds() => modified;
    }

    public static class UpdaterRegistry
    {
        private static readonly Dictionary<UpdaterId, (IUpdater Updater, List<(ElementFilter, ChangeType)> Triggers)> registered =
            new Dictionary<UpdaterId, (IUpdater, List<(ElementFilter, ChangeType)>)>();

        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            var id = updater.GetUpdaterId();
            if (registered.ContainsKey(id)) throw new Exceptions.ArgumentException("The updater is registered already.");
            registered[id] = (updater, new List<(ElementFilter, ChangeType)>());
        }

        public static void UnregisterUpdater(UpdaterId id) => registered.Remove(id);

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            if (!registered.TryGetValue(id, out var entry)) throw new Exceptions.ArgumentException("The updater is not registered.");
            entry.Triggers.Add((filter, change));
        }

        /// <summary>
        /// The document is dropped, so the trigger is not limited to that document as it is in
        /// Revit.
        /// </summary>
        public static void AddTrigger(UpdaterId id, Document document, ElementFilter filter, ChangeType change) => AddTrigger(id, filter, change);
    }
}
