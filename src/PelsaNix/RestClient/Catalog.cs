using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace PelsaNix.RestClient
{
    /// <summary>
    /// Catalog as deserialized from the server. Most lookups walk the packages list and each
    /// package's componentsV2 list. Many of them catch exceptions, log them and return null or a
    /// partial result instead of throwing, so callers must treat null as "not found or failed".
    /// </summary>
    public class Catalog
    {
        public List<Component> components { get; set; }
        public string lastChanged { get; set; }
        public List<Package> packages { get; set; }
        public List<ProductSuite> productSuites { get; set; }
        public List<Product> products { get; set; }
        public int version { get; set; }
        public UserDetails userDetails { get; set; }

        /// <summary>
        /// Method retrieves all the components getting filtered to the 'input component id' from catalog.
        /// </summary>
        /// <param name="id">Indicates the unique component id</param>
        /// <returns>returns the 'Component'  object</returns>
        public Component GetComponentFromId(string id)
        {
            // FirstOrDefault returns the first match when ids repeat. A null components list
            // throws here and is logged, and null is returned.
            try
            {
                // fetching the required component based on the id
                return components.Where(c => c.id == id).FirstOrDefault();
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetComponentfromId");
            }

            return null;
        }

        /// <summary>
        /// Method retrieving the latest package for the 'id'. If Branch name is provided also matches the branch in the package.
        /// </summary>
        /// <param name="id">Indicates the component id</param>
        /// <param name="branch">Indicates the branch name</param>
        /// <returns>Returns Package</returns>
        public Package GetLatestPackageForComponent(string id, string branch = "")
        {
            // Starting point for the running maximum. A component whose versions are all 0.0 or
            // lower is never selected, because only a strictly greater version replaces it.
            SemVersion latestPackageVersion = new SemVersion("0.0");
            string selectedId = string.Empty;

            try
            {
                // Only packages with the "any" target arch are considered. Arch-specific packages
                // never count as the latest here.
                foreach (Package package in this.packages)
                {
                    // Filter target arch any
                    if (string.Equals(package.targetArch, Constants.ServerTargetArchString_Any, System.StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (PackageComponent packageComponent in package.componentsV2)
                        {
                            if (packageComponent.componentId == id)
                            {
                                // If Branch is not null, we have to check that package has that specific branch as well
                                if((branch == string.Empty) ||(package.releaseBranch == branch))
                                {
                                    SemVersion version = new SemVersion(packageComponent.version);
                                    // Strictly greater, so when two packages carry the same top
                                    // version the first one in catalog order wins.
                                    if (version > latestPackageVersion)
                                    {
                                        latestPackageVersion = version;
                                        selectedId = package.id;
                                    }
                                }
                            }
                        }
                    }
                }

                // selectedId stays empty when no "any"-arch package holds the component, so this
                // lookup finds nothing and returns null. SingleOrDefault throws if two packages
                // share the selected id; the catch then logs it and null is returned.
                return packages.Where(p => p.id.Equals(selectedId)).SingleOrDefault();
            }
            catch(Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetLatestPackageForComponent");
            }

            return null;
        }

        /// <summary>
        /// Returns one entry per matching PackageComponent. A package that lists the component
        /// twice appears twice. Returns null, not an empty list, if any package has a null
        /// componentsV2.
        /// </summary>
        public List<Package> GetAllPackagesForComponent(string id)
        {
            List<Package> packageList = new List<Package>();

            try
            {
                foreach (Package package in this.packages)
                {
                    foreach(PackageComponent packageComponent in package.componentsV2)
                    {
                        if(packageComponent.componentId == id)
                        {
                            packageList.Add(package);
                        }
                    }
                }
                return packageList;
            }
            catch(Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetAllPackagesForComponent");
            }

            return null;
        }

        public string GetTargetOsForComponent(string id, string version)
        {
            // This list can be null on failure, and the foreach would then throw a
            // NullReferenceException. Nothing in this method catches it.
            List<Package> allPackageForComponent = GetAllPackagesForComponent(id);
            foreach (Package package in allPackageForComponent)
            {
                // A package is matched when its component with the requested id has a version equal
                // to the requested one.
                for (int i = 0; i < package.componentsV2.Count; i++)
                {
                    var currentVersion = version;
                    SemVersion component_version = new SemVersion(package.componentsV2[i].version);
                    // FullCompareTo is used for an exact match on the whole version. An unparsable
                    // version string throws out of this method.
                    if (package.componentsV2[i].componentId == id && component_version.FullCompareTo(new SemVersion(currentVersion)) == 0)
                    {
                        // "OSX" is reported as "macOS". Every other target OS is returned
                        // unchanged.
                        return package.targetOS == "OSX" ? "macOS" : package.targetOS;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Method retrieving the core feature for the 'Product'.
        /// </summary>
        /// <param name="Name">Indicates the product name</param>
        /// <returns>Returns the core features</returns>
        public Feature GetCoreFeatureForProduct(string Name)
        {
            try
            {
                // SingleOrDefault throws when two products share a display name in different
                // casing. The exception is logged and null is returned.
                var selectedProduct = this.products.Where(p => p.displayName.Equals(Name, StringComparison.CurrentCultureIgnoreCase)).SingleOrDefault();
                // A feature counts as core when its name contains "Core", which is case-sensitive.
                // Two such features make SingleOrDefault throw.
                return selectedProduct?.features?.Where(f => f.name.Contains("Core"))?.SingleOrDefault();
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetCoreFeatureForProduct");
            }
            return null;
        }

        /// <summary>
        /// Method retrieving the list of Component containing the component Id of the feature from the 'core catalog'.
        /// </summary>
        /// <param name="Name">Indicates the component name</param>
        /// <returns>Returns the list of components</returns>
        public string GetCoreComponentIDFromProduct(string Name)
        {
            try
            {
                // Identifying the feature in the catalog
                var selectedProduct = this.products.Where(p => p.displayName.Equals(Name, StringComparison.CurrentCultureIgnoreCase)).SingleOrDefault();
                var selectedFeature =  selectedProduct?.features?.Where(f => f.name.Contains("Core")).SingleOrDefault();

                if (selectedFeature != null)
                {
                    // Iterating over all the components of the feature
                    foreach (var componentId in selectedFeature.components)
                    {
                        // To fetch the Component type
                        Component tempComponent = this.GetComponentFromId(componentId);

                        // Verifying if the component is a core component
                        if (tempComponent != null && tempComponent.componentType.Equals("Core"))
                        {
                            // Returns the first core component in the feature's order, even if
                            // later components are also core.
                            return componentId;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetCoreComponentIDFromProduct");
            }
            return null;
        }

        /// <summary>
        /// Method retrieving the product details for the 'productID' 
        /// </summary>
        /// <param name="productID">Indicates the 'productID'</param>
        /// <returns>returns the Product display name </returns>
        public String GetProductByID(string productID)
        {
            // looping over all the product running of under the catalog
            foreach (Product product in this.products)
            {
                // comparing the products matching the 'productID'
                if (product.id == productID)
                {
                    // returning the productName
                    if (product.displayName.Equals(product.name))
                    {
                        return product.displayName; // returning display name
                    }
                    return product.displayName + " (" + product.name + ")"; // returning display name + product name in brackets
                }
            }
            return null;
        }

        /// <summary>
        /// Method looking up the icon URL for the product filtered by product Id from the catalog. The icon itself is not loaded.
        /// </summary>
        /// <param name="productID">Indicates the unique product Id</param>
        /// <returns>Returns null</returns>
        public Image GetProductIcon(string productID)
        {
            string iconURL = null;
            // looping over all the product running of under the catalog
            foreach (Product product in this.products)
            {
                // comparing the products matching the 'productID'
                if (product.id == productID)
                {
                    // No break, so the last matching product wins. The value is looked up but
                    // never used, and the method always returns null.
                    iconURL = product.logo;
                }
            }
            return null;
        }

        public int GetCatalogVersion()
        {
            return this.version;
        }

        public UserDetails GetCatalogUserDetails()
        {
            return this.userDetails;
        }

        /// <summary>
        /// Checks that the catalog carries the newer schema fields. It returns false when any
        /// package lacks componentsV2, any component lacks updateLevel, or productSuites is
        /// missing. A null packages list throws.
        /// </summary>
        public bool ContainsLatestFields()
        {
            foreach (Package package in this.packages)
            {
                if (package.componentsV2 == null)
                {
                    return false;
                }

                foreach (PackageComponent comp in package.componentsV2)
                {
                    if (comp.updateLevel == null)
                    {
                        return false;
                    }
                }
            }

            if (this.productSuites == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get List of packages for the selected product
        /// </summary>
        /// <param name="product">Selected product</param>
        /// <param name="selectOnlyAnyPackages">Flag to check if any package needs to be selected</param>
        /// <returns>Returns the list of package info</returns>
        public List<PackageInfo> GetAvailablePackages(Product product, bool selectOnlyAnyPackages = false)
        {
            List<PackageInfo> pkgList = new List<PackageInfo>();

            try
            {
                foreach (Package package in this.packages)
                {
                    // When selectOnlyAnyPackages is set, only "any"-arch packages are kept.
                    // Otherwise every arch is listed, so one product can yield several entries.
                    if (selectOnlyAnyPackages && (!string.Equals(package.targetArch, Constants.ServerTargetArchString_Any, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Filter package that are not to be used on this target architecture
                        continue;
                    }

                    // NOTE: Find packages with the product-id
                    if (package.productId == product.id && package.componentsV2 != null)
                    {
                        foreach (var component in package.componentsV2)
                        {

                            // Components with no componentType are skipped rather than treated as
                            // core.
                            if (component.componentType == null)
                            {
                                continue;
                            }
                            else if (!component.componentType.Equals("Core"))
                            {
                                // As of 15/1/20 there will only by one package per feature and that will be core
                                continue;
                            }
                            else
                            {
                                PackageInfo pkgInfo = new PackageInfo();
                                pkgInfo.displayName = product.name;
                                // The constructor throws when product.id is not a GUID. The outer
                                // catch then stops the whole scan and returns only the packages
                                // collected so far.
                                pkgInfo.productID = new Guid(product.id);
                                pkgInfo.Icon = product.logo;
                                pkgInfo.Description = product.description;
                                pkgInfo.subtitle = product.subtitle;
                                pkgInfo.publishedDate = component.createdUTC;
                                pkgInfo.publisher = package.author;
                                pkgInfo.Version = component.version;
                                pkgInfo.branch = package.releaseBranch;

                                // ZIP matches case-insensitively. Otherwise a null installType
                                // means Install, an exact "Install" means Install, and any other
                                // value, including "install" in lower case, becomes MSI.
                                if (string.Equals(component.installType, InstallType.ZIP.ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    pkgInfo.installType = InstallType.ZIP;
                                }
                                else
                                {
                                    pkgInfo.installType = component.installType == null ? InstallType.Install : (component.installType.Equals("Install") ? InstallType.Install : InstallType.MSI);
                                }

                                pkgInfo.isAutoUpdateEnabled = package.isAutoUpdateEnabled;
                                pkgInfo.isAutoUpdateOptional = package.isAutoUpdateOptional;


                                // An unparsable or null updateLevel leaves the field at its
                                // default instead of failing the package. The same applies to
                                // updateSchedule below.
                                var isUpdateLevel = Enum.TryParse(component.updateLevel, out UpdateLevel updateLevel);
                                if (isUpdateLevel)
                                    pkgInfo.updateLevel = updateLevel;

                                var isUpdateSchedule = Enum.TryParse(component.updateSchedule, out UpdateSchedule updateSchedule);
                                if (isUpdateSchedule)
                                    pkgInfo.updateSchedule = updateSchedule;

                                pkgInfo.updateDeadlineUTC = component.updateDeadlineUTC;
                                pkgInfo.notificationDuration = component.notificationDuration;
                                pkgInfo.updateOfflineOnly = component.updateOfflineOnly;
                                pkgInfo.releaseNote = component.releaseNote;
                                pkgList.Add(pkgInfo);
                            }
                        } //for
                    } // if features[i]
                }
            }
            catch (Exception exception)
            {
                QLogger.LogException(exception, "Exception in GetAvailablePackages");
            }

            return pkgList;
        }


        /// <summary>
        /// Method retrieving the Core Feature for the 'Selected Product'  from the 'Catalog'.
        /// </summary>
        /// <param name="selectedProduct">Indicates the product component to identify the parent feature</param>
        /// <returns>returns the core 'Feature'</returns>
        public Feature GetCoreFeatureFromProduct(Product selectedProduct)
        {
            try
            {
                // fetching the Core feature from the selected Product
                var coreFeature = selectedProduct?.features?.Where(f => f.name.Contains("Core")).SingleOrDefault();
                return coreFeature;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetCoreFeatureFromProduct");
            }
            return null;
        }

        /// <summary>
        /// Method retrieving the list of 'Compoents' for the Selected Feature from the 'Catalog'
        /// </summary>
        /// <param name="selectedFeature">Indicates the selected Feature</param>
        /// <returns>Returns the list of 'Component's</returns>
        public List<Component> GetComponentsFromFeature(Feature selectedFeature)
        {
            try
            {
                // A feature with no components returns null, not an empty list. Ids with no
                // catalog entry are dropped.
                if (selectedFeature != null && selectedFeature.components.Count() > 0)
                {
                    List<Component> componentList = new List<Component>();

                    foreach (var componentID in selectedFeature.components)
                    {
                        var component = this.GetComponentFromId(componentID);
                        if (component != null)
                        {
                            componentList.Add(component);
                        }
                    }
                    return componentList;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetComponentsFromFeature");
            }
            return null;
        }

        /// <summary>
        /// Method retrieving the Shared component matching the 'packageType = shared' from the catalog.
        /// </summary>
        /// <returns>Returns the list of compoents available</returns>
        public List<Component> GetSharedComponents()
        {
            try
            {
                List<Component> components = new List<Component>();

                HashSet<string> sharedComponentIdAdded = new HashSet<string>();
                // Fetching all the shared components
                foreach (Package package in this.packages)
                {
                    // The null-conditional guards a null package when reading packageType, but a
                    // matching package with a null componentsV2 throws in the loop below.
                    if(string.Equals(package?.packageType,"Shared",StringComparison.CurrentCultureIgnoreCase))
                    {
                        // looking for components with shared type
                        foreach (PackageComponent packageComponent in package.componentsV2)
                        {
                            // HashSet.Add returns false for ids already seen, so each shared
                            // component is added once. An id missing from components still adds a
                            // null entry.
                            if (sharedComponentIdAdded.Add(packageComponent.componentId))
                            {
                                components.Add(this.GetComponentFromId(packageComponent.componentId));
                            }
                        }
                    }
                }

                return components;
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetSharedComponents");
            }
            return null;
        }

        /// <summary>
        /// Method retriving the list of products having the '1 or more package'.
        /// </summary>
        /// <returns>returns the list of product matching the cond.</returns>
        public List<Product> GetValidProducts()
        {
            try
            {
                List<Product> validProducts = new List<Product>();
                foreach (var product in this.products)
                {
                    // Uses the default of all arches, so a product counts as valid if it has any
                    // core package on any arch.
                    if (this.GetAvailablePackages(product).Count() > 0)
                    {
                        validProducts.Add(product);
                    }
                }
                return validProducts;

            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetValidProducts");
            }
            return null;
        }


        /// <summary>
        /// Method retrieving the packages for the component by componentName.
        /// </summary>
        /// <param name="componentName">Indicates the name of the component</param>
        /// <returns>Returns the list of package id</returns>
        public List<Package> GetPackagesForComponent(string componentName)
        {
            try
            {
                // Exact, case-sensitive match on name. Duplicate names make SingleOrDefault throw,
                // and null is returned.
                var comp = this.components.Where(c => c.name.Equals(componentName)).SingleOrDefault();
                if(comp != null)
                {
                    List<Package> packageIDs = new List<Package>();

                    foreach (var package in this.packages)
                    {
                        foreach (var packageComponent in package.componentsV2)
                        {
                            // List.Contains makes duplicate removal quadratic in the number of
                            // matches. It keeps each package once even when the component appears
                            // twice in it.
                            if(packageComponent.componentId == comp.id && !packageIDs.Contains(package))
                            {
                                packageIDs.Add(package);
                            }
                        }
                    }
                    return packageIDs;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetPackagesForComponent");
            }

            return null;
        }

        /// <summary>
        /// Method retrieving the packages for the component by componentName.
        /// </summary>
        /// <param name="componentName">Indicates the name of the component</param>
        /// <param name="targetArch">Indicates the target architecture of the component</param>
        /// <returns>Returns the list of package id</returns>
        public List<Package> GetPackagesForComponent(string componentName, string targetArch)
        {
            try
            {
                var comp = this.components.Where(c => c.name.Equals(componentName)).SingleOrDefault();
                if (comp != null)
                {
                    List<Package> packageIDs = new List<Package>();

                    foreach (var package in this.packages)
                    {
                        foreach (var packageComponent in package.componentsV2)
                        {
                            // The arch test sits inside the component loop, so it is repeated for
                            // each component. The result is the same as filtering packages first.
                            if (string.Equals(package.targetArch, targetArch, StringComparison.OrdinalIgnoreCase) && packageComponent.componentId == comp.id && !packageIDs.Contains(package))
                            {
                                packageIDs.Add(package);
                            }
                        }
                    }
                    return packageIDs;
                }
            }
            catch (Exception e)
            {
                // Unlike the other overloads, this one logs the exception without console output
                // and then logs the message separately as an error.
                QLogger.Log(e, QLogOptions.SupressConsole);
                QLogger.LogError(e.Message, new[] { "Exception occurred in GetPackagesForComponent" });
            }

            return null;
        }

        public List<Package> GetPackagesForComponent(string componentName, string targetArch, string osDistType)
        {
            try
            {
                var comp = this.components.Where(c => c.name.Equals(componentName)).SingleOrDefault();
                if (comp != null)
                {
                    List<Package> packageIDs = new List<Package>();

                    foreach (var package in this.packages)
                    {
                        foreach (var packageComponent in package.componentsV2)
                        {
                            if (string.Equals(package.targetArch, targetArch, StringComparison.OrdinalIgnoreCase) && string.Equals(package.osDistType,osDistType, StringComparison.OrdinalIgnoreCase) && packageComponent.componentId == comp.id && !packageIDs.Contains(package))
                            {
                                packageIDs.Add(package);
                            }
                        }
                    }
                    return packageIDs;
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetPackagesForComponent");
            }

            return null;
        }

        public bool isComponent(String name)
        {
            return (GetComponent(name) != null);
        }

        public bool isProduct(String name)
        {
            return (GetProduct(name) != null);
        }

        /// <summary>
        /// Method is retrieving the component from the catalog filtered by the incoming name or id
        /// </summary>
        /// <param name="name">Indicates the component name or id</param>
        /// <returns>Returns the 'Component'</returns>
        public Component GetComponent(string name)
        {
            // Both sides are lowered with the current culture, giving a culture-sensitive,
            // case-insensitive match on either name or id. A component with a null name or id
            // throws here.
            name = name?.ToLower();
            if (name == null)
            {
                return null;
            }
            return components?.Where(c => c.name.ToLower() == name || c.id.ToLower() == name).FirstOrDefault();
        }

        /// <summary>
        /// Method is retrieving the product from the catalog filtered by the incoming name or id
        /// </summary>
        /// <param name="name">Indicates the product name or id</param>
        /// <returns>Returns the 'Product'</returns>
        public Product GetProduct(string name)
        {
            name = name?.ToLower();
            if (name == null)
            {
                return null;
            }
            return products?.Where(p => p.name.ToLower() == name || p.id.ToLower() == name).FirstOrDefault();
        }

        /// <summary>
        /// Method to return product name and features utilizing the incoming component name for reference
        /// </summary>
        /// <param name="componentName"></param>
        /// <returns>Returns a List containing tuples with all the products and dependent features</returns>
        public List<ProductFeature> GetDependentProductFeatures(string componentName)
        {
            List<ProductFeature> secondaryMatch = new List<ProductFeature>();
            // Returns null when the component is unknown, but an empty or partial list when the
            // scan fails.
            Component component = this.GetComponent(componentName);
            if (component == null)
            {
                // Component not present in this catalog
                return null;
            }

            //For each component, iterate over its packages for a specific version
            try
            {
                // For each product in products
                foreach (Product product in products)
                {
                    // For each feature in each product
                    foreach (Feature feature in product.features)
                    {
                        foreach (string featComp in feature.components)
                        {
                            // One entry is added for each occurrence, so a feature that lists the
                            // component twice yields duplicate tuples.
                            if (featComp.Equals(component.id))
                            {
                                secondaryMatch.Add(new ProductFeature(product.name, product.id, feature.name, feature.id));
                            }
                        }
                    }
                }

            }
            catch (Exception E)
            {
                QLogger.LogException(E, "Exception ocurred in GetDependentProductFeatures");
            }

            return secondaryMatch;
        }

        /// <summary>
        /// Method returns all the componentId for the product, we are retriving it through the 'features'
        /// </summary>
        /// <param name="productID">Indicates the product id</param>
        /// <returns>Returns the list of 'Tuple &lt; featureID,componentID &gt;'</returns>
        public List<Tuple<string, string>> GetAllComponentsForProduct(string productID)
        {
            List<Tuple<string, string>> productToComponent = new List<Tuple<string, string>>();

            try
            {
                // Exact, case-sensitive id match. An unknown product gives an empty list rather
                // than null.
                Product selectedProduct = products?.Where(p => p.id.Equals(productID)).FirstOrDefault();
                if(selectedProduct == null)
                {
                    return productToComponent;
                }

                // For each feature in each product
                foreach (Feature feature in selectedProduct.features)
                {
                    foreach (string featComp in feature.components)
                    {
                        // Added Feature id
                        productToComponent.Add(new Tuple<string, string>(feature.id, featComp));
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetAllComponentsForProduct");
            }

            return productToComponent;
        }

        public bool isComponentExternal(string componentName)
        {
            // A null list, meaning an unknown component or a failed lookup, is reported as not
            // external.
            List<Package> packageList = this.GetPackagesForComponent(componentName);
            if (packageList != null)
            {
                foreach(Package package in packageList)
                {
                    if (!package.isInternal)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// This method retrieves a package that contains a given component at the specified version and branch and target arch. Target arch by default is any.
        /// If the branch is not provided anyone of the branch will be selected. If the targetArch is not provided it will
        /// return the first match based on the version.
        /// </summary>
        /// <param name="id">Indicated the componet ID</param>
        /// <param name="version">Indicates the version id</param>
        /// <param name="branch">Indicates the branch name</param>
        /// <param name="targetArch">Indicates the target architecture</param>
        /// <returns>Returns the matching package</returns>
        public Package GetPackageForComponentVersion(string id, string version, string branch = "", string targetArch = "")
        {
            // An empty or null arch falls back to "any". Other arches are matched only when
            // requested explicitly.
            if (string.IsNullOrEmpty(targetArch))
                targetArch = Constants.ServerTargetArchString_Any;

            string selectID = string.Empty;
            int packageCount = 0;

            try
            {
                // Fetching the component version
                SemVersion componentVersion = new SemVersion(version);

                // Fetching the list of packages with matching the target arch
                foreach (Package package in this.packages)
                {
                    // Fetching the data that matches the target arch
                    if(string.Equals(package.targetArch, targetArch, StringComparison.OrdinalIgnoreCase))
                    {
                        // Counted but never read.
                        packageCount++;
                        // Verifying the component versions
                        foreach (PackageComponent packageComponent in package.componentsV2)
                        {
                            if (packageComponent.componentId == id)
                            {
                                // If Branch is not null, we have to check that package has that specific branch as well
                                if ((branch == string.Empty) || (package.releaseBranch == branch))
                                {
                                    SemVersion version1 = new SemVersion(packageComponent.version);
                                    // Returns the first package in catalog order with an exact
                                    // full-version match. Later packages with the same version are
                                    // ignored.
                                    if (version1.FullCompareTo(componentVersion) == 0)
                                    {
                                        // retrieving the selected packageId
                                        return package;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occurred in GetLatestPackageForComponent");
            }

            return null;
        }

        private enum State
        {
            latestVersionSelected,
            latestBranchSelected,
            specificVersionSelected,
            specificVersionBranchSelected,
        };

        /// <summary>
        /// Method selects a packagecomponent based on parameters. 
        /// | Version       | Branch        | Result                                    |
        /// |---------------|---------------|-------------------------------------------|
        /// | Non-specified | Non-specified | Latest package                            |
        /// | Non-specified | Specified     | Latest package within specified branch'   |
        /// | Specified     | Non-Specified | Exact package containing specified version|
        /// | Specified     | Specified     | Exact package containing specified version and branch |
        /// </summary>
        /// <param name="component">Indicates the component</param>
        /// <param name="requestedVersion">Indicates the requested version</param>
        /// <param name="requestedBranch">Indicates the branch (release name)</param>
        /// <param name="versionToInstall">Returns the version of the selected component</param>
        /// <returns>Returns the PackageComponent objects</returns>
        public PackageComponent SelectComponent(Component component, string requestedVersion, string requestedBranch, out SemVersion versionToInstall)
        {
            PackageComponent target = null;

            // Selecting the state
            State state;
            // A specified version always wins over branch-only selection. Empty and null are both
            // treated as not specified.
            if (!string.IsNullOrEmpty(requestedBranch) && !string.IsNullOrEmpty(requestedVersion))
            {
                state = State.specificVersionBranchSelected;
            }
            else if (!string.IsNullOrEmpty(requestedVersion))
            {
                state = State.specificVersionSelected;
            }
            else if (!string.IsNullOrEmpty(requestedBranch))
            {
                state = State.latestBranchSelected;
            }
            else
            {
                state = State.latestVersionSelected;
            }

            // Processing on the state
            switch (state)
            {
                case State.latestVersionSelected:
                        Package latestPackage = this.GetLatestPackageForComponent(component.id);
                        // Picks the highest version of the requested component in the package.
                        target = latestPackage?.componentsV2.Where(c => c.componentId == component.id).OrderByDescending(c => new SemVersion(c.version).FullVersion()).FirstOrDefault();
                    break;

                case State.latestBranchSelected:
                        Package latestPackageForBranch = this.GetLatestPackageForComponent(component.id, requestedBranch);
                        target = latestPackageForBranch?.componentsV2.Where(c => c.componentId == component.id).OrderByDescending(c => new SemVersion(c.version).FullVersion()).FirstOrDefault();
                    break;

                case State.specificVersionSelected:
                        // Built before the lookup, so a malformed version throws here, out of
                        // SelectComponent. It is not caught and logged as it is inside
                        // GetPackageForComponentVersion.
                        SemVersion tempVersion = new SemVersion(requestedVersion);

                        // Fetching the packageID
                        Package versionPackageId = this.GetPackageForComponentVersion(component.id, requestedVersion);

                        // Fetching the package with the 'componentID'
                        target = versionPackageId?.componentsV2.Where(c => c.componentId == component.id && (new SemVersion(c.version)).Equals(tempVersion)).FirstOrDefault();
                    break;

                case State.specificVersionBranchSelected:
                        SemVersion tempVersion2 = new SemVersion(requestedVersion);

                        // Fetching the packageID
                        Package packageId = this.GetPackageForComponentVersion(component.id, requestedVersion, requestedBranch);

                        // Fetching the package with the 'componentID'
                        target = packageId?.componentsV2.Where(c => c.componentId == component.id && (new SemVersion(c.version)).Equals(tempVersion2)).FirstOrDefault();
                    break;

                default:
                    break;
            }

            // Null when nothing matched, so callers must check both target and versionToInstall.
            versionToInstall = target == null ? null : new SemVersion(target.version);

            return target;
        }


        /// <summary>
        /// Method to check whether the user is a tools admin based on the userDetails.roles value
        /// </summary>
        /// <returns>Returns a boolean value, True if admin</returns>
        public bool IsToolsAdmin()
        {
            try
            {
                List<string> allowedRoles = new List<string>() { "ADMIN", "T1ADMIN", "T2ADMIN", "T3ADMIN" };
                // Role names are compared case-sensitively. Null userDetails or roles throws,
                // which is logged and reported as not admin.
                return userDetails.roles.Any(x => allowedRoles.Contains(x));
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occured on checking roles");
               
            }
            return false;
        }

        public bool isUserQPMTeam()
        {
            // Only a null qgroups is guarded. A null userDetails throws here.
            return userDetails.qgroups?.Contains("qpm.team") ?? false;
        }

        /// <summary>
        /// Get avilable versions from the catalog
        /// </summary>
        /// <returns>Returns the list of available versions for all components from the catalog</returns>
        public Dictionary<string, List<string>> GetComponentVersionOptions(string targetArch = "any")
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            try
            {
                // The " " key maps to null and each component list starts with " ". The
                // placeholder entry is kept, so a list with Count 1 holds no real version.
                result[" "] = null;
                foreach (Package package in this.packages)
                {
                    if (string.Equals(targetArch,package.targetArch,StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (PackageComponent component in package.componentsV2)
                        {
                            // Each component lookup scans the whole components list.
                            string comName = GetComponentFromId(component.componentId)?.name;

                            if (!string.IsNullOrEmpty(comName))
                            {
                                if (!result.ContainsKey(comName))
                                {
                                    result[comName] = new List<string>() { " " };
                                }

                                Version left = new Version();
                                Version zero = new Version("0.0.0.0");
                                if (Version.TryParse(component.version, out left))
                                {
                                    // Writes the normalized version back into the catalog's
                                    // component, changing shared state for later callers. For
                                    // example, "1.02" is stored as "1.2".
                                    component.version = left.ToString();
                                    if (!result[comName].Contains(component.version) && left.CompareTo(zero) != 0)
                                    {
                                        result[comName].Add(component.version);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occured while getting components->available versions");
            }

            return result;
        }

        /// <summary>
        /// Get avilable versions from the catalog
        /// </summary>
        /// <returns>Returns the list of available versions for all components from the catalog</returns>
        public Dictionary<string, List<string>> GetComponentVersionOptionsForArm64()
        {
            Dictionary<string, List<string>> anyOptions = GetComponentVersionOptions("any");
            Dictionary<string, List<string>> arm64Options = GetComponentVersionOptions("arm64");
            try
            {
                foreach (var entry in arm64Options)
                {
                    // Replacing the versions of the components that have ARM64 packages
                    if (entry.Value?.Count() > 1 && anyOptions.ContainsKey(entry.Key))
                    {
                        anyOptions[entry.Key] = entry.Value;
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occured while getting components arm64->available versions");
            }

            return anyOptions;
        }

        /// <summary>
        /// CPack depency files for any is different from ARM64 and x64 platform. So this method will be helpful to ensure if the 
        /// service should run Compare as against the dependency files or not.
        /// </summary>
        /// <param name="inputComponentId">Indicates the component id</param>
        /// <param name="inputFileName">Indicates the file name</param>
        /// <returns>Returns true if the file is present</returns>
        public bool IsFilePresent(string inputComponentId, string inputFileName)
        {
            try
            {
                // Refering the catalog to check if the file is present
                foreach (Package package in this.packages)
                {
                    foreach (PackageComponent c in package.componentsV2)
                    {
                        if (c.componentId == inputComponentId && c.files != null && c.files.Count > 0)
                        {
                            // Retrieving the files for type core
                            string fileName = c.files[0].filename;

                            // Verifying the file name
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileName.Equals(inputFileName))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occured while checking for file {0} in catalog", inputFileName);
            }

            return false;

        }

        /// <summary>
        /// This method to be used to determine the latest version package available on the server.
        /// </summary>
        /// <param name="componentName">Indicates the component name</param>
        /// <returns>Returns the version else 0.0</returns>
        public SemVersion GetLatestVersionForComponent(string componentName)
        {
            // Returned unchanged for an unknown component or on failure. A result of 0.0 therefore
            // means not found, not a real version.
            SemVersion minVersion = new SemVersion("0.0");

            try
            {
                var component = GetComponent(componentName);
                if (component == null)
                {
                    QLogger.LogError("Component {0} is not present on the server", componentName);
                    return minVersion ;
                }
                
                string componentId = component.id;
                // Refering the catalog to check if if the version is latest
                foreach (Package package in this.packages)
                {
                    foreach (PackageComponent c in package.componentsV2)
                    {
                        if (c.componentId != componentId)
                        {
                            continue;
                        }

                        // Considers every arch and branch, unlike GetLatestPackageForComponent,
                        // which only looks at "any" packages.
                        SemVersion catalog_version = new SemVersion(c.version);

                        if (catalog_version > minVersion)
                            minVersion = catalog_version;
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occured while getting the latest version of component{0}", componentName);
                return minVersion;
            }
            QLogger.Log("Latest version found for component {0} is {1}", componentName, minVersion);
            return minVersion;
        }

        /// <summary>
        /// UI displays the 'display' name, the incoming name is the 'name' so getting the handle over the displayName using the 'componentName'
        /// </summary>
        /// <param name="componentName"></param>
        /// <returns></returns>
        public String getDisplayNameForComponent(String componentName)
        {
            try
            {
                if (string.IsNullOrEmpty(componentName))
                {
                    return componentName;
                }
                var comp = this.components.Where(c => c.name.Equals(componentName)).SingleOrDefault();
                // Only core components are mapped to a product display name. Every other case,
                // including failures swallowed by the empty catch, returns the input name.
                if (null != comp && comp.componentType.Equals("Core"))
                {
                    // For each product in products
                    foreach (Product product in products)
                    {
                        // For each feature in each product
                        foreach (Feature feature in product.features)
                        {
                            foreach (String featComp in feature.components)
                            {
                                if (featComp.Equals(comp.id))
                                {

                                    return product.displayName;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return componentName;
        }


        /// <summary>
        /// Method retrieving all the versions for the 'Component' excluding the 0.0 version.
        /// </summary>
        /// <param name="name">Indicates the component name</param>
        /// <returns>returns the List of versions</returns>
        public List<string> GetAllVersionForComponent(string name)
        {
            List<string> versionList = new List<string>();

            try
            {
                Component component = this.GetComponent(name);
                string id = component?.id;

                //Get all packages for the product in a List<package>
                if (id != null)
                {
                    List<Package> packages = this.GetAllPackagesForComponent(id);

                    // Refering the catalog to check if if the version is latest
                    foreach (Package package in packages)
                    {
                        foreach (PackageComponent c in package.componentsV2)
                        {
                            if (c.componentId != id)
                            {
                                continue;
                            }

                            SemVersion version = new SemVersion(c.version);
                            if (!versionList.Contains(c.version) && !version.FullEquals(new SemVersion("0.0.0.0")))
                            {
                                versionList.Add(c.version);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Exception occured while getting components->available versions");
            }

            return versionList;
        }

        public Product GetProductIfCoreComponent(Component comp)
        {
            // A component with a null componentType throws here. This method has no catch.
            if(comp != null && comp.componentType.Equals("Core"))
            {

                // For each product in products
                foreach (Product product in products)
                {
                    // For each feature in each product
                    foreach (Feature feature in product.features)
                    {
                        foreach (string featComp in feature.components)
                        {
                            if (featComp == comp.id)
                            {

                                return product;
                            }
                        }
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Catalog v3 data shapes, carried as plain strings and lists. Note that isInternal is a
    /// string, not a bool.
    /// </summary>
    public class CatalogV3ProductSuite
    {
        public string description { get; set; }
        public string displayName { get; set; }
        public string id { get; set; }
        public string logo { get; set; }
        public string name { get; set; }
        public List<string> subSuiteUuids { get; set; }
    }

    public class CatalogV3Product
    {
        public string description { get; set; }
        public string displayName { get; set; }
        public string eccn { get; set; }
        public string etag { get; set; }
        public string isInternal { get; set; }
        public string ownerTeam { get; set; }
        public string productClassification { get; set; }
        public string productLogo { get; set; }
        public string productName { get; set; }
        public List<string> productSuites { get; set; }
        public string productType { get; set; }
        public string productUUID { get; set; }
        public List<string> subSuiteUuids { get; set; }
    }

    public class CatalogV3Subsuite
    {
        public string creator { get; set; }
        public string description { get; set; }
        public string displayName { get; set; }
        public string name { get; set; }
        public string uuid { get; set; }
    }
}
