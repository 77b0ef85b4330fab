// The exception types of the managers, which many first-commit files name without a using of
// their own.
global using static CalvaTo.Managers.EnumManager;
global using static CalvaTo.Managers.IExceptionDataUser;
