/*
 * Plain data for the website library: one model, with a free flag and page address derived from
 * its fields, and one page of models with a total and a more-to-come flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralmetec.Revit.Library
{
    /// <summary>
    ///   A model in the website's library.
    /// </summary>
    public sealed class LibraryModel
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public bool HasGlb { get; set; }
        public string Preview { get; set; }

        public bool Free => Tags.Contains("FREE");

        /// <summary>
        /// The lowercased title has each run of characters outside a-z and 0-9 turned into one
        /// hyphen and its edge hyphens dropped, so "--Big Box!" gives "big-box"; a null Title gives
        /// an empty slug.
        /// </summary>
        public string PageUrl =>
          "https://www.models.example/ThreeDmodels/"
          + System.Text.RegularExpressions.Regex.Replace(
              System.Text.RegularExpressions.Regex.Replace((Title ?? "").ToLowerInvariant(), "[^a-z0-9]+", "-"),
              "(^-|-$)+", "") + "-3d-model?id=" + Uri.EscapeDataString(Id);
    }

    public sealed class LibraryPage
    {
        public List<LibraryModel> Models = new List<LibraryModel>();
        public int Total;
        public bool HasMore;
    }
}
