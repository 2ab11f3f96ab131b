/*
 * Declares generic create, read, update, delete and list contracts, with a result store adding a
 * force flag and a topic store exposing media resources and a resource path.
 */
using System;
using System.Collections.Generic;
using QsortPCL.Data;

namespace QsortPCL.Dao
{
    public interface DAO<T>
    {
        void Create(T element);

        T Read(string id);

        void Update(T element);

        void Delete(T element);

        List<T> list();
    }

    public interface ResultDAO : DAO<Result>
    {
        void Create(Result element, bool force);
    }

    public interface TopicDAO : DAO<Topic>
    {
        List<MediaElement> listResource(Topic element);

        String GetResourcePath(Topic topic);
    }
}
