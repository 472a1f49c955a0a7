namespace Brimeto.Technology.RevitTrbTranslator.Models
{
    /// <summary>
    /// Controls how many element properties are written.
    /// </summary>
    public enum TranslationPsetLevel
    {
        None,       // No properties translated
        Essentials, // Write essential properties into predefined IfcPropertySet
        All,        // Write all possible properties
        DescribingOnly // Write only the describing identity property set
    }
}
