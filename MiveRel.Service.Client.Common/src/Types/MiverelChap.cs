namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// CHAP record as listed by Chaps. It holds names and ids only; the secrets are passed to
    /// AddChap and are not kept here.
    /// </summary>
    public class MiverelChap
    {
        /// <summary>
        /// Id holds unique identifier of CHAP record
        /// </summary>
        public string Id;

        /// <summary>
        /// Target holds name IQN of teh targer or target location
        /// </summary>
        public string Target;

        /// <summary>
        /// Local name for this Chap
        /// </summary>
        public string NameLocal;

        /// <summary>
        /// Namepeer for this ChapName
        /// </summary>
        public string NamePeer;

        /// <summary>
        /// Stores the values as passed, without any validation. The fields stay public and writable
        /// afterwards.
        /// </summary>
        public MiverelChap(string id, string target, string nameLocal, string namePeer)
        {
            this.Id = id;
            this.Target = target;
            this.NameLocal = nameLocal;
            this.NamePeer = namePeer;
        }
    }
}
