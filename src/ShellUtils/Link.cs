using System;




namespace TaskbarDock.ShellUtils
{
  /// <summary>
  /// What a shortcut launches, as read from its file. Each part is "" when the shortcut has none.
  /// </summary>
  public class LinkTarget
  {
    public string Path      = "";
    public string Arguments = "";
    public string ModelID   = "";
  }

  public class Link
  {
    public LinkTarget Target = new LinkTarget();

    public string TargetPath          { get { return Target.Path;      } }
    public string TargetArguments     { get { return Target.Arguments; } }
    public string TargetModelID       { get { return Target.ModelID;   } }

    /// <summary>
    /// TargetPath with environment variables such as %windir% expanded.
    /// </summary>
    public string TargetPathResolved  { get { return Environment.ExpandEnvironmentVariables(Target.Path); } }
  }
}
