// Stand-in for Revit's transactions and failure handling (RevitAPI.dll): rolling back gives the document
// back the elements it held at Start; a commit hands the failures posted meanwhile to the preprocessor,
// and what it leaves stays in the document as warnings.
namespace Autodesk.Revit.DB;

public abstract class TransactionBase : IDisposable
{
    private Dictionary<ElementId, Element>? _snapshot;

    protected TransactionBase(Document document) => Document = document;

    protected Document Document { get; }

    public void Start() => _snapshot = Document.Snapshot();

    public virtual void Commit() => _snapshot = null;

    /// <summary>
    /// Restores only which elements exist; names or parameter values changed since Start stay
    /// changed because the snapshot holds the same element objects, while Revit's rollback undoes
    /// every change.
    /// </summary>
    public virtual void RollBack()
    {
        Document.Restore(_snapshot!);
        _snapshot = null;
    }

    public void Dispose()
    {
        if (_snapshot != null)
        {
            RollBack();
        }
    }
}

public class TransactionGroup : TransactionBase
{
    public TransactionGroup(Document document, string name) : base(document) { }
}

public class Transaction : TransactionBase
{
    private FailureHandlingOptions _options = new();

    public Transaction(Document document, string name) : base(document) { }

    public FailureHandlingOptions GetFailureHandlingOptions() => _options;

    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

    public override void Commit()
    {
        _options.Preprocessor?.PreprocessFailures(new FailuresAccessor(Document.PostedFailures));
        Document.AddWarnings(Document.PostedFailures);
        Document.PostedFailures.Clear();
        base.Commit();
    }

    public override void RollBack()
    {
        Document.PostedFailures.Clear();
        base.RollBack();
    }
}

public class FailureHandlingOptions
{
    internal IFailuresPreprocessor? Preprocessor { get; private set; }

    public void SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => Preprocessor = preprocessor;
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public enum FailureProcessingResult { Continue }

public class FailuresAccessor
{
    private readonly List<FailureMessage> _failures;

    internal FailuresAccessor(List<FailureMessage> failures) => _failures = failures;

    public IList<FailureMessageAccessor> GetFailureMessages() => _failures.Select(f => new FailureMessageAccessor(f)).ToList();

    /// <summary>
    /// Removes any failure, while Revit's DeleteWarning accepts only warnings and throws for
    /// errors.
    /// </summary>
    public void DeleteWarning(FailureMessageAccessor failure) => _failures.Remove(failure.Message);
}

public class FailureMessageAccessor
{
    internal FailureMessageAccessor(FailureMessage message) => Message = message;

    internal FailureMessage Message { get; }

    public FailureDefinitionId GetFailureDefinitionId() => Message.GetFailureDefinitionId();
}

public class FailureMessage
{
    private readonly FailureDefinitionId _id;

    public FailureMessage(FailureDefinitionId id) => _id = id;

    public FailureDefinitionId GetFailureDefinitionId() => _id;
}

public class FailureDefinitionId : IEquatable<FailureDefinitionId>
{
    private readonly Guid _guid;

    public FailureDefinitionId(Guid guid) => _guid = guid;

    public bool Equals(FailureDefinitionId? other) => other?._guid == _guid;
    public override bool Equals(object? obj) => Equals(obj as FailureDefinitionId);
    public override int GetHashCode() => _guid.GetHashCode();
}

public static class BuiltInFailures
{
    public static class RoomFailures
    {
        public static FailureDefinitionId RoomNotEnclosed { get; } = new(new Guid("3f4b2c1e-8d7a-4e61-9b0c-5a2d6e7f8011"));
        public static FailureDefinitionId RoomsInSameRegionRooms { get; } = new(new Guid("3f4b2c1e-8d7a-4e61-9b0c-5a2d6e7f8012"));
    }
}
