/*
 * Metadata contracts that tag parts by file type and export data kind, by pixel operation, or by a
 * type string.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IFileTypesMetadata
    {
        FileType FileType { get; }
        ExportDataType DataType { get; }
    }

    public interface IOperationMetadata
    {
        PixelOperationName Operation { get; }
    }

    public interface ITypedMetadata
    {
        string Type { get; }
    }
}
