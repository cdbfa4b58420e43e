using System.Collections.Generic;

namespace Alvolia.Manager
{
    /// <summary>
    /// One row of the vault's Category table, linked into the tree that DatabaseDriver builds.
    /// </summary>
    public class Category
    {
        public Category(int id, string name, string tooltip, bool bin, int parentId)
        {
            Id = id;
            Name = name;
            Tooltip = tooltip;
            Bin = bin;
            ParentId = parentId;
        }

        public int Id { get; }
        public string Name { get; }
        public string Tooltip { get; }
        public bool Bin { get; }
        public int ParentId { get; }
        public Category Parent { get; set; }
        public List<Category> Children { get; } = new List<Category>();
    }
}
