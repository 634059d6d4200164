namespace Asteroids
{
    /// <summary>
    /// Inclusive Start..End range of one sector in a sector-sorted array; -1 marks an empty sector.
    /// </summary>
    public struct SectorIndex
    {
        public int Start;
        public int End;
    }
}
