/*
 * Three-way deviation state for HasTechnologyDif.
 */
namespace Velnera.Common.Qualatia.Models
{
    public enum Difference
    {
        /// <summary>
        /// Have is 0, the enum default, so an unset Difference reads as Have.
        /// </summary>
        Have = 0,
        None = 1,
        Free = 2
    }
}
