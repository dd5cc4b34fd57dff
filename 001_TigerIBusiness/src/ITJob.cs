/*
 * A FluentScheduler job that also carries an Id, Tag and Name.
 */
using FluentScheduler;

namespace Tiger.IBusiness
{
    public interface ITJob : IJob
    {
        string Id { get; set; }

        string Tag { get; set; }

        string Name { get; set; }

    }
}
