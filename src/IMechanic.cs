/*
 * Declares what each mutation mechanic exposes: a config key, a display title, a category, an
 * enable switch and its earliest stage, plus candidate listing, a check for acting now, and an
 * execution that returns the label written to the mutation log.
 */
using System.Collections.Generic;

namespace SubStructureFog
{
    /// <summary>Which part of the descent a mechanic mutates.</summary>
    public enum FogCategory { Bag, Perks, World, Vendors, Level }

    /// <summary>
    /// A mutation mechanic: it offers <see cref="Candidate"/>s and executes a mutation on one of them.
    /// </summary>
    public interface IMechanic
    {
        string Id { get; }              // config-safe key
        string Title { get; }           // display name
        FogCategory Category { get; }
        bool Enabled { get; }           // per-mechanic config
        int MinStage { get; }           // first stage this may act
        IEnumerable<Candidate> GetCandidates();
        bool CanExecuteNow(Candidate c);
        string Execute(Candidate c);    // action label for the mutation log
    }
}
