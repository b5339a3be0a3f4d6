/*
 * Builds, saves and loads an XML manifest consisting of one remote element, one default element
 * and a list of project elements. CreateManifestObj turns the CloFileSet list into a manifest
 * object, SaveManifest writes it with XmlSerializer, and LoadManifest reads it back. All three
 * report their outcome as a ResultCode instead of throwing. The classes after the methods set the
 * XML shape through serialization attributes: remote, default and project elements in that order,
 * with their values written as attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using static PelsaNix.Clo;
using System.Linq;

namespace PelsaNix
{
    /// <summary>
    /// Holds only static methods and no state.
    /// </summary>
    public class Manifest
    {
        /// <summary>
        /// Creates the Manifest XML object for the CloFileSets that are imported from clo file 
        /// </summary>
        /// <param name="CloFileSets"></param>
        /// <returns>tuple of result code and Manifest Object</returns>
        public static Tuple<ResultCode, manifest> CreateManifestObj(List<CloFileSet> CloFileSets)
        {
            manifest manifestXMLobj;

            try
            {
                //Creata an empty Manifest object
                manifestXMLobj = new manifest()
                {
                    remote = new manifestRemote(),
                    @default = new manifestDefault(),
                    project = new List<manifestProject>()
                };
                // Stays true until the first set is seen, so remote and default take their values
                // from the first set only. This happens before any skip check, so a skipped first
                // set still supplies them.
                bool rl = true;
                // Used both as the remote's name and as the default remote, so projects without
                // their own remote attribute resolve to it.
                string repoName = "clo";

                //Iterate through each CloFileSet Object, This is equivalent of Clo
                foreach (CloFileSet set in CloFileSets)
                {
                    bool include = set.included;
                    if (rl)
                    {
                        //This is run only on the first time assuming all repositories have same remota and manifest repo
                        manifestXMLobj.remote.name = repoName;
                        manifestXMLobj.remote.fetch = set.repoProjectSettings.server + "/" + set.repoProjectSettings.path;
                        manifestXMLobj.remote.review = set.repoProjectSettings.server.Replace("https://", "").Replace("http://", "");

                        manifestXMLobj.@default.remote = repoName;
                        rl = false;
                    }

                    // A set without a "textBoxPath" entry throws KeyNotFoundException here, which
                    // ends the whole build with ResultCode.Exception. A commitID of only spaces
                    // trims to empty, so revision falls back to repoNewBranch.
                    manifestProject project = new manifestProject()
                    {
                        //the repo full path, but is it relative path
                        name = set.repoFullPath,
                        //the new folder inside clo it shpuld be placed
                        path = set.Settings["textBoxPath"],
                        //the commit the repository checks out, or the new branch when there is no commit
                        revision = String.IsNullOrEmpty(set.commitID?.Trim()) ? set.repoNewBranch : set.commitID,
                        //the branch the revision belongs to
                        upstream = "refs/heads/" + set.repoNewBranch
                    };


                    //Handle the current branch for ex : repo is checkout with v2.0 branch, haven't included into the manifest file
                    if (!include)
                    {
                        if (set.repoCurrentBranch == "NA")
                        {
                            //Not writing repository did not have a branch associated with, mostly will not be exported as empty repository cannot be exported
                            continue;
                        }
                        if(IsManifestRepo(set.repoName))
                        {
                            //don't write manifest repo
                            continue;
                        }
                        // An excluded set is pinned to its current branch. For example, the
                        // current branch "v2.0" gives revision "v2.0" and upstream
                        // "refs/heads/v2.0".
                        project.revision = set.repoCurrentBranch;
                        project.upstream = "refs/heads/" + set.repoCurrentBranch;
                    }
                    
                    //Add the project to the Clo object
                    manifestXMLobj.project.Add(project);
                }

                //Parsing for empty XML object
                if (manifestXMLobj != null && manifestXMLobj.project.Count > 0)
                {
                    //return object
                    return new Tuple<ResultCode, manifest>(ResultCode.OK, manifestXMLobj);

                }
                else
                {
                    // The object is non-null at this point, so this branch means no project was
                    // added, for example when the list is empty or every set was skipped.
                    QLogger.LogError($"Couldnot create Manifest File. {manifestXMLobj==null}  {manifestXMLobj?.project.Count}");
                    manifestXMLobj = null;//reset back to null
                    return new Tuple<ResultCode, manifest>(ResultCode.Error, manifestXMLobj);
                }


            }
            catch (Exception ex)
            {
                // Covers failures such as a null list, a null repoProjectSettings or a missing
                // settings key, and returns ResultCode.Exception with a null manifest.
                manifestXMLobj = null;
                QLogger.LogException(ex, "Exception was raised while trying to build the Mainfest File");
                return new Tuple<ResultCode, manifest>(ResultCode.Exception, manifestXMLobj);
            }


        }

        /// <summary>
        /// Save Manifest Object in the file mentioned by filepath
        /// </summary>
        /// <param name="manifestXML">Manifest XML Object</param>
        /// <param name="filepath">path to save the XML file</param>
        public static ResultCode SaveManifest(string filepath, manifest manifestXML)
        {
            try
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding
                // its default xsi and xsd namespace declarations to the root element.
                ns.Add("", "");

                // FileMode.Create overwrites an existing file. A missing directory throws, which
                // returns ResultCode.Error.
                using (FileStream writer = new FileStream(filepath, FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(manifest));
                    serializer.Serialize(writer, manifestXML, ns);
                }
                return ResultCode.OK;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Error saving Manifest file");
                return ResultCode.Error;
            }
        }
        /// <summary>
        /// Load the Manifest file to a usable XmlManifest Object type 
        /// </summary>
        /// <param name="filepath">the path to the filepath</param>
        /// <param name="ManifestXMLobj">the XML object</param>
        /// <returns></returns>
        public static ResultCode LoadManifest(string filepath, out manifest ManifestXMLobj)
        {
            ManifestXMLobj = null;
            // A missing file returns FileNotFound before any attempt to open it.
            if (!File.Exists(filepath))
            {
                QLogger.LogError("Manifest File Not found");
                return ResultCode.FileNotFound;
            }
            try
            {

                using (FileStream fStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(manifest));
                    // Malformed XML or an unexpected root element throws, which is caught below as
                    // ResultCode.Exception.
                    ManifestXMLobj = (manifest)serializer.Deserialize(fStream);
                }


                // Guards against a null result from Deserialize even though the file parsed.
                if (ManifestXMLobj == null)
                {
                    QLogger.Log("Bad Manifest file");
                    return ResultCode.BadFile;
                }
                return ResultCode.OK;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception in Loading Manifest file");
                return ResultCode.Exception;
            }


        }


    }

    #region Manifers XML template file
    [System.Serializable]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class manifest
    {
        private manifestRemote remoteField;

        private manifestDefault defaultField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElement("project", Order = 3)]
        public List<manifestProject> project;

        /// <summary>
        /// Order 1 makes &lt;remote&gt; the first child element.
        /// </summary>
        [System.Xml.Serialization.XmlElement(Order = 1)]
        public manifestRemote remote
        {
            get { return this.remoteField; }
            set { this.remoteField = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElement(Order = 2)]
        public manifestDefault @default
        {
            get { return this.defaultField; }
            set { this.defaultField = value; }
        }
    }

    /// <remarks/>
    [System.Serializable]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class manifestRemote
    {

        private string fetchField;

        private string nameField;

        private string reviewField;


        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string fetch
        {
            // XmlSerializer writes no attribute for a null string, so unset values on these
            // classes are left out of the file.
            get
            {
                return this.fetchField;
            }
            set
            {
                this.fetchField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string review
        {
            get
            {
                return this.reviewField;
            }
            set
            {
                this.reviewField = value;
            }
        }
    }

    /// <remarks/>
    [System.Serializable]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class manifestDefault
    {
        /// <summary>
        /// CreateManifestObj does not set revision, so it stays null and the default element
        /// carries only the remote attribute.
        /// </summary>
        private string revisionField;

        private string remoteField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string remote
        {
            get
            {
                return this.remoteField;
            }
            set
            {
                this.remoteField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string revision
        {
            get
            {
                return this.revisionField;
            }
            set
            {
                this.revisionField = value;
            }
        }
    }

    /// <remarks/>
    [System.Serializable]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class manifestProject
    {
        /// <summary>
        /// A null list writes no &lt;copyfile&gt; elements. A list writes one &lt;copyfile&gt;
        /// element per item, directly inside the project element.
        /// </summary>
        private List<manifestProjectCopyfile> copyfileField;


        /// <summary>
        /// Backs the link property, whose items are written as &lt;linkfile&gt; elements.
        /// </summary>
        private List<manifestProjectLinkfile> linkField;

        /// <summary>
        /// CreateManifestObj sets neither remote nor groups, so a built project falls back to the
        /// default remote.
        /// </summary>
        private string remoteField;

        private string groupsField;

        private string nameField;

        private string revisionField;

        /// <summary>
        /// Holds the branch reference, such as "refs/heads/&lt;branch&gt;", that CreateManifestObj
        /// builds from repoNewBranch or from the current branch.
        /// </summary>
        private string upstreamField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string path;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("copyfile")]
        public List<manifestProjectCopyfile> copyfile
        {
            get
            {
                return this.copyfileField;
            }
            set
            {
                this.copyfileField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("linkfile")]
        public List<manifestProjectLinkfile> link
        {
            get
            {
                return this.linkField;
            }
            set
            {
                this.linkField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string remote
        {
            get
            {
                return this.remoteField;
            }
            set
            {
                this.remoteField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string groups
        {
            get
            {
                return this.groupsField;
            }
            set
            {
                this.groupsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string revision
        {
            get
            {
                return this.revisionField;
            }
            set
            {
                this.revisionField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string upstream
        {
            get
            {
                return this.upstreamField;
            }
            set
            {
                this.upstreamField = value;
            }
        }
    }

    /// <remarks/>
    [System.Serializable]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class manifestProjectCopyfile
    {

        /// <summary>
        /// src and dest are written as attributes of a single &lt;copyfile&gt; element.
        /// manifestProjectLinkfile has the same shape under the name &lt;linkfile&gt;.
        /// </summary>
        private string destField;

        private string srcField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dest
        {
            get
            {
                return this.destField;
            }
            set
            {
                this.destField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string src
        {
            get
            {
                return this.srcField;
            }
            set
            {
                this.srcField = value;
            }
        }
    }

    /// <remarks/>
    [System.Serializable]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class manifestProjectLinkfile
    {
        private string destField;

        private string srcField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dest
        {
            get
            {
                return this.destField;
            }
            set
            {
                this.destField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string src
        {
            get
            {
                return this.srcField;
            }
            set
            {
                this.srcField = value;
            }
        }
    }
    #endregion
}
