namespace PelsaNix.RestClient
{
}
