namespace Api.Web;

/// <summary>
/// Server setting "Admin:Emails": the signed-in users whose e-mail is listed here may open the
/// admin pages. An empty list lets nobody in.
/// </summary>
public sealed class AdminOptions
{
    public const string SectionName = "Admin";

    public string[] Emails { get; set; } = [];
}
