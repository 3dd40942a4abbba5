namespace AlneRio.Services.TestRunner
{
}
