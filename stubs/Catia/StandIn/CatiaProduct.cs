// Stand-in for CATIA V5's Product (ProductStructureTypeLib.Product): an assembly's root, a component instance,
// or the product a part document is used through.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A product. A component instance refers to the product of the document it was added from, and shares its
    /// part number, components and constraints. The faces of an instance of a part are its part's faces, placed
    /// by the instance's position.
    /// </summary>
    public class CatiaProduct : CatiaObject, ProductStructureTypeLib.Product
    {
        private readonly CatiaProduct _reference;
        private string _partNumber;

        public CatiaProduct(object parent, string partNumber, CatiaProduct reference = null)
        {
            Parent = parent;
            Name = partNumber;
            _partNumber = partNumber;
            _reference = reference;
            Children = new CatiaProducts(this);
            ParameterSet = new CatiaParameters(this);
            Place = new CatiaPosition(this);
            ConstraintSet = new CatiaConstraints(this);
        }

        internal CatiaProducts Children { get; }

        internal CatiaParameters ParameterSet { get; }

        internal CatiaPosition Place { get; }

        internal CatiaConstraints ConstraintSet { get; }

        /// <summary>True once its default shape (its representation) is deactivated.</summary>
        internal bool ShapeDeactivated { get; set; }

        /// <summary>The instance path from the assembly's root: <c>Product1/Part1.1</c>.</summary>
        internal string Path => Parent is CatiaProducts owner ? ((CatiaProduct)owner.Parent).Path + "/" + Name : PartNumber;

        internal ProductStructureTypeLib.CatWorkModeType WorkMode { get; private set; } = ProductStructureTypeLib.CatWorkModeType.DEFAULT_MODE;

        public string PartNumber
        {
            get => _reference != null ? _reference.PartNumber : _partNumber;
            set => _partNumber = value;
        }

        public ProductStructureTypeLib.Products Products => (_reference ?? this).Children;

        public ProductStructureTypeLib.Product ReferenceProduct => _reference ?? this;

        public KnowledgewareTypeLib.Parameters Parameters => ParameterSet;

        public INFITF.Position Position => Place;

        /// <summary>Nothing to rebuild: the stand-in computes no geometry.</summary>
        public void Update()
        {
        }

        public INFITF.Collection Connections(ref string connectionsType)
        {
            return connectionsType == "CATIAConstraints" ? (_reference ?? this).ConstraintSet
                : throw new NotSupportedException($"The CATIA stand-in keeps no '{connectionsType}' connections.");
        }

        public INFITF.Reference CreateReferenceFromName(ref string name) => new CatiaReference(name);

        public void ApplyWorkMode(ProductStructureTypeLib.CatWorkModeType mode) => WorkMode = mode;

        public void ActivateDefaultShape() => SetShapeDeactivated(false);

        public void DesactivateDefaultShape() => SetShapeDeactivated(true);

        private void SetShapeDeactivated(bool deactivated)
        {
            Document?.Change();
            ShapeDeactivated = deactivated;
        }

        internal override IEnumerable<INFITF.AnyObject> Topology(string type)
        {
            var part = ReferenceProduct.Parent as CatiaPartDocument;
            return part == null ? Enumerable.Empty<INFITF.AnyObject>()
                : part.Model.BodySet.Items.SelectMany(b => b.Topology(type)).Select(face => new CatiaOccurrenceReference(this, (CatiaTopology)face));
        }
    }
}
