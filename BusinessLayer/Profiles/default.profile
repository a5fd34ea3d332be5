<?xml version="1.0" encoding="utf-8"?>
<!-- Default build profile, read by BusinessLayer Configurations/ProfileConfiguration.cs; every setting it leaves out takes the reader's default. -->
<Profile>
  <BasicMSIPath>BasicClean.msi</BasicMSIPath>
  <Permissions />
</Profile>
