namespace Core.Desktop.Models;

/// <summary>What the sign-in dialog returns: workspace, email, password and MFA code.</summary>
public sealed record LoginInput(string Tenant, string Email, string Password, string MfaCode);
