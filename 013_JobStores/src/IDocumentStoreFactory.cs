using DocumentStore;

namespace JobStores
{
    /// <summary>
    /// Represent interference for instantiation of DocumentStore object.
    /// </summary>
    public interface IDocumentStoreFactory
    {
        /// <summary>
        /// Factory method responsible for creation of an local DocumentStore object.
        /// </summary>
        /// <returns>IDocumentStore object instance.</returns>
        IDocumentStore CreateLocal();

        /// <summary>
        /// Factory method responsible for creation of an remote DocumentStore object.
        /// </summary>
        /// <returns>IDocumentStore object instance.</returns>
        IDocumentStore CreateRemote();
    }
}
