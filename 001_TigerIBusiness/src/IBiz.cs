/*
 * Declares access to database clients and bases by optional name, and takes an Autofac container.
 */
using Autofac;
using Rhea.Common;

namespace Tiger.IBusiness
{
    public interface IBiz
    {
        //DataBase
        DbClient DB(string name = "");

        IDbBase DbBase(string name = "");

        void SetContainer(IContainer container);
    }
}
