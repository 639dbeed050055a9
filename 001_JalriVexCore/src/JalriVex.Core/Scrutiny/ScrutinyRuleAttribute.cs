namespace JalriVex.Core.Scrutiny;

/// <summary>The kind of question a tagged rule body answers.</summary>
public enum Cat { Timing, Substance, Classification, Narrative }

/// <summary>Tags a rule body with the id and title it was written for.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ScrutinyRuleAttribute(string id, string title, string why, Cat cat) : Attribute
{
    public ScrutinyRuleAttribute(string id, string title, Cat cat) : this(id, title, "", cat) { }
    public string Id { get; } = id;
    public string Title { get; } = title;
    public string Why { get; } = why;
    public Cat Cat { get; } = cat;
}
