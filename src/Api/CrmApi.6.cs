namespace WaCrm.Api.Api;

public static partial class CrmApi
{
}
