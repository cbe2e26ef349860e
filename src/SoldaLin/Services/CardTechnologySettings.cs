/*
 * Groups a TecnologyCard string and an integer ReadInterval into one immutable, value-compared
 * record.
 */
namespace SoldaLin.Services
{
    public record CardTechnologySettings(string TecnologyCard, int ReadInterval);
}
