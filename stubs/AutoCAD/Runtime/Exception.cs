// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): the exception AutoCAD throws and its status codes.
namespace Autodesk.AutoCAD.Runtime;

public enum ErrorStatus { NotApplicable, InvalidInput, NullObjectId, KeyNotFound, DuplicateKey, WasErased, NotInDatabase, AlreadyInDb, InvalidExtents }

public class Exception : System.Exception
{
    public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) => ErrorStatus = errorStatus;
    public ErrorStatus ErrorStatus { get; }
}
