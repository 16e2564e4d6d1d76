/*
 * Page and action-view names; after EmptyActionPage, AppActionsViews follows ActionType's order,
 * so each view's value is its ActionType's value plus one.
 */
namespace ZalveRia.Enums
{
    public enum AppPages
    {
        SplashPage,
        LoginPage,
        MainPage,
        AnimalPage,
        AnimalListPage,
        MyListPage
    }

    public enum AppActionsViews
    {
        EmptyActionPage,
        SortActionPage,
        InseminationActionPage,
        VetActionPage,
        PDCheckActionPage,
        CalvingActionPage,
        GroupChangeActionPage,
        TagAssignActionPage,
        CodeAssignActionPage,
        DryActionPage,
        BcsActionPage
    }
}
