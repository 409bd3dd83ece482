/*
 * Lists two button kinds: Profile and GenerateReport.
 */
namespace ServiceCredentials.ViewModel;

public enum ButtonTypes
{
    Profile,
    GenerateReport
}
